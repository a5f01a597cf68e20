/*
 * Serializable appendix record whose JSON keys all come from nameof. Each text field is a private
 * field named after its JSON key, wrapped by a public underscore-prefixed property. Reads of that
 * property decode through _codepageService.fromLanlafen, and writes store the value raw. IDate and
 * ITime are reformatted when set through Convert.ToDateTime and DateUtil.DATE_TIME_FORMATING.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    using System;

    public class BinAppendix : BaseModel
    {
        [JsonProperty(nameof(SysId))]
        public int SysId { get; set; }

        [JsonProperty(nameof(FormId))]
        public int FormId { get; set; }

        [JsonProperty(nameof(SubFormId))]
        public int SubFormId { get; set; }

        [JsonProperty(nameof(ObjectId))]
        public int ObjectId { get; set; }

        [JsonProperty(nameof(ObjectFPId))]
        public int ObjectFPId { get; set; }

        [JsonProperty(nameof(Id))]
        public int Id { get; set; }

        [JsonProperty(nameof(ImageId))]
        public int ImageId { get; set; }

        [JsonProperty(nameof(ImageGuid))]
        public Guid ImageGuid { get; set; }

        /// <summary>
        /// The private field's name is what nameof(FileName) yields, so the JSON key is "FileName"
        /// even though the serialized property is _FileName.
        /// </summary>
        private string FileName;

        /// <summary>
        /// Reads decode with fromLanlafen; writes store the value untouched.
        /// </summary>
        [JsonProperty(nameof(FileName))]
        public string _FileName { get { return _codepageService.fromLanlafen(FileName); } set { FileName = value; } }

        /// <summary>
        /// Ext, Title, IDesc and UserName follow the same private-field and wrapper pattern as
        /// FileName, with the same raw store and decoded read.
        /// </summary>
        private string Ext;

        [JsonProperty(nameof(Ext))]
        public string _Ext { get { return _codepageService.fromLanlafen(Ext); } set { Ext = value; } }

        private string Title;

        [JsonProperty(nameof(Title))]
        public string _Title { get { return _codepageService.fromLanlafen(Title); } set { Title = value; } }

        private string IDesc;

        [JsonProperty(nameof(IDesc))]
        public string _IDesc { get { return _codepageService.fromLanlafen(IDesc); } set { IDesc = value; } }

        [JsonProperty(nameof(UserId))]
        public int UserId { get; set; }

        private string UserName;

        [JsonProperty(nameof(UserName))]
        public string _UserName { get { return _codepageService.fromLanlafen(UserName); } set { UserName = value; } }

        [JsonProperty(nameof(AuthorizedViewUserId))]
        public int AuthorizedViewUserId { get; set; }

        [JsonProperty(nameof(OldAppendixNo))]
        public int OldAppendixNo { get; set; }

        /// <summary>
        /// Holds the already formatted string, which the getter returns as is.
        /// </summary>
        private string _IDate;

        /// <summary>
        /// The setter parses with Convert.ToDateTime, so an unparsable string throws
        /// FormatException, and a null becomes DateTime.MinValue before formatting.
        /// </summary>
        [JsonProperty(nameof(IDate))]
        public string IDate { get { return _IDate; } set { _IDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        private string _ITime;

        /// <summary>
        /// ITime goes through the same date-time format as IDate, so it stores a full date-time
        /// string rather than only a time.
        /// </summary>
        [JsonProperty(nameof(ITime))]
        public string ITime { get { return _ITime; } set { _ITime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }
    }
}
