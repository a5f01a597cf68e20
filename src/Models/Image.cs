using BaseServices.Util;
using Newtonsoft.Json;
using System;
using MinoTo;

namespace BaseServices.Models
{
    public class Image : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// Private members are not serialized by default. JSON goes only through the public
        /// underscore-prefixed wrappers below.
        /// </summary>
        string ImageData { get; set; }

        [JsonProperty("ImageData")]
        public byte[] _ImageData
        {
            // ImageData must be set before it is read, because Encoding.ASCII.GetBytes throws
            // ArgumentNullException on null.
            get
            { return System.Text.Encoding.ASCII.GetBytes(ImageData); }

            set
            { ImageData = System.Text.Encoding.ASCII.GetString(value); }
        }

        /// <summary>
        /// Writes store the value unchanged, and only reads pass through fromTadbir. UserName,
        /// Title and IDesc follow the same pattern.
        /// </summary>
        [JsonProperty("FileName")]
        public string _FileName
        {
            get
            { return _codepageService.fromTadbir(FileName); }

            set
            { FileName = value; }
        }

        string FileName { get; set; }
        string Thumbnail { get; set; }

        [JsonProperty("Ext")]
        public string Ext { get; set; }

        [JsonProperty("FileSize")]
        public string FileSize { get; set; }

        [JsonProperty("MCheckSum")]
        public string MCheckSum { get; set; }

        [JsonProperty("ImageGuid")]
        public Guid ImageGuid { get; set; }

        [JsonProperty("WsId")]
        public int WsId { get; set; }

        [JsonProperty("SysId")]
        public int SysId { get; set; }

        [JsonProperty("FormId")]
        public int FormId { get; set; }

        [JsonProperty("SubFormId")]
        public int SubFormId { get; set; }

        [JsonProperty("ObjectId")]
        public int ObjectId { get; set; }

        [JsonProperty("ObjectFPId")]
        public int ObjectFPId { get; set; }

        [JsonProperty("Thumbnail")]
        public byte[] _Thumbnail
        {
            // Same rule as ImageData: Thumbnail must be set before it is read, or the getter
            // throws on null.
            get
            { return System.Text.Encoding.ASCII.GetBytes(Thumbnail); }

            set
            { Thumbnail = System.Text.Encoding.ASCII.GetString(value); }
        }

        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("UserName")]
        public string _UserName
        {
            get
            { return _codepageService.fromTadbir(UserName); }

            set
            { UserName = value; }
        }

        string UserName { get; set; }

        /// <summary>
        /// When left unset, IDate stays DateTime.MinValue and is still formatted on read. ITime
        /// behaves the same way.
        /// </summary>
        DateTime IDate;

        [JsonProperty("IDate")]
        public string _IDate
        {
            get
            {
                return IDate.ToString(DateUtil.DATE_TIME_FORMATING);
            }
            set
            {
                IDate = DateUtil.String2Date(value);
            }

        }

        DateTime ITime;

        [JsonProperty("ITime")]
        public string _ITime
        {
            get
            {
                return ITime.ToString(DateUtil.DATE_TIME_FORMATING);
            }
            set
            {
                ITime = DateUtil.String2Date(value);
            }

        }

        [JsonProperty("Title")]
        public string _Title
        {
            get
            { return _codepageService.fromTadbir(Title); }

            set
            { Title = value; }
        }

        string Title { get; set; }

        string IDesc { get; set; }

        [JsonProperty("IDesc")]
        public string _IDesc
        {
            get
            { return _codepageService.fromTadbir(IDesc); }

            set
            { IDesc = value; }
        }
       
    }
}
