/*
 * Wraps a posted payload of type T with a page number, a total page count and a response time
 * stamp.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class PostedDoc<T>
    {
        /// <summary>
        /// Filled from the local clock when the object is built and formatted with
        /// DATE_TIME_FORMATING. JsonProperty makes Newtonsoft write this private field as
        /// response_time, and the ResponseTime setter can overwrite it.
        /// </summary>
        [JsonProperty("response_time")]
        private string time = DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING);

        public PostedDoc()
        {
        }

        public PostedDoc(int pageNumber, int totalPage, T data)
		{
			PageNumber = pageNumber;
			TotalPage = totalPage;
			Data = data;
		}

        [JsonProperty("page_number")]
        public int PageNumber { get; set; }

		[JsonProperty("total_page")]
		public int TotalPage { get; set; }

        [JsonProperty("posted_list")]
        public T Data { get; set; }

        public string ResponseTime
        {
            get
            {
                return time;
            }
            set
            {
                time = value;
            }
        }
    }
}
