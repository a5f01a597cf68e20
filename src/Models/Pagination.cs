/*
 * Wraps one page of items with its page number and total page count for JSON output.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class Pagination<T>
    {
        public Pagination()
        {
        }

        public Pagination(int pageNumber, int totalPage, List<T> data)
        {
            PageNumber = pageNumber;
            TotalPage = totalPage;
            Data =  data;
        }

        [JsonProperty("pageNumber")]
        public int PageNumber { get; set; }

        [JsonProperty("totalPage")]
        public int TotalPage { get; set; }

        /// <summary>
        /// IsLastPage is worked out on each read: page 3 of 3 gives true, while page 2 of 3 and
        /// page 4 of 3 both give false. The empty setter drops any incoming value.
        /// </summary>
        [JsonProperty("isLastPage")]
        public bool IsLastPage
        {
            get { return PageNumber == TotalPage; }
            set { }
        }

        [JsonProperty("data")]
        public List<T> Data { get; set; }
    }
}
