/*
 * Models a stored image record for JSON exchange: the bytes, thumbnail, file name, title,
 * description, user name and two timestamps live in internal members, and the public
 * underscore-prefixed properties are what the serializer sees. The text wrappers apply fromTadbir
 * only when read, and their setters store the incoming value unchanged. The date wrappers render
 * IDate and ITime with DateUtil.DATE_TIME_FORMATING on output and parse them with
 * DateUtil.String2Date on input. The global alias makes the class usable as LanlafenImage in every
 * file of the project.
 */
global using LanlafenImage = BaseServices.Models.Image;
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
        /// Non-public members are not serialized by default. JSON goes only through the public
        /// underscore-prefixed wrappers below.
        /// </summary>
        internal byte[] ImageData { get; set; }

        /// <summary>
        /// _ImageData and _Thumbnail hand the same array reference through in both directions, so
        /// changing the array's contents through either name changes what the other returns.
        /// </summary>
        [JsonProperty("ImageData")]
        public byte[] _ImageData
        {
            get
            { return ImageData; }

            set
            { ImageData = value; }
        }

        /// <summary>
        /// Reading returns fromTadbir(FileName) while writing stores the value as given, so a value
        /// set here and read back comes out converted, not echoed; _UserName, _Title and _IDesc
        /// behave the same way.
        /// </summary>
        [JsonProperty("FileName")]
        public string _FileName
        {
            get
            { return _codepageService.fromTadbir(FileName); }

            set
            { FileName = value; }
        }

        internal string FileName { get; set; }
        internal byte[] Thumbnail { get; set; }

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
            get
            { return Thumbnail; }

            set
            { Thumbnail = value; }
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

        internal string UserName { get; set; }

        /// <summary>
        /// IDate is a field that starts as DateTime.MinValue, and the getter of _IDate formats that
        /// value too, so an unset date still yields a non-empty string.
        /// </summary>
        internal DateTime IDate;

        [JsonProperty("IDate")]
        public string _IDate
        {
            get
            {
                return IDate.ToString(DateUtil.DATE_TIME_FORMATING);
            }
            set
            {
                // What ends up in IDate for null or malformed text is decided entirely by
                // DateUtil.String2Date.
                IDate = DateUtil.String2Date(value);
            }

        }

        internal DateTime ITime;

        [JsonProperty("ITime")]
        public string _ITime
        {
            get
            {
                // ITime uses the same full date-time pattern as IDate, so its string carries a
                // date part as well as the time.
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

        internal string Title { get; set; }

        internal string IDesc { get; set; }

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
