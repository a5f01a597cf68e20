/*
 * Maps one JSON object, by the exact key in each JsonProperty, onto integer ids and roles, a token
 * string, a float version, and several text and date fields. WSName, FPName, FPDesc, UserLogonName
 * and UserRealName pass their value through the inherited _codepageService on both sides. A value
 * goes through toTadbir when it is set and through fromTadbir when it is read, so the backing
 * field always holds the converted form. FPStartDate and FPEndDate are rewritten on set into the
 * DateUtil.DATE_TIME_FORMATING layout. Every other member is a plain auto-property with no checks.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace BaseServices.Models
{
    public class LoginInfo:BaseModel
    {
        private string _WSName;
        [JsonProperty("WSName")]
        public string WSName { get { return _codepageService.fromTadbir(_WSName); } set { _WSName = _codepageService.toTadbir(value); } }

        private string _FPName;
        [JsonProperty("FPName")]
        public string FPName { get { return _codepageService.fromTadbir(_FPName); } set { _FPName = _codepageService.toTadbir(value); } }

        /// <summary>
        /// Convert.ToDateTime parses with the current culture. A null value becomes
        /// DateTime.MinValue and is stored as that date, formatted. An empty or unparsable string
        /// throws FormatException, and the old value stays. FPEndDate follows the same rule.
        /// </summary>
        private string _FPStartDate;
        [JsonProperty("FPStartDate")]
        public string FPStartDate { get { return _FPStartDate; } set { _FPStartDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        private string _FPEndDate;
        [JsonProperty("FPEndDate")]
        public string FPEndDate { get { return _FPEndDate; } set { _FPEndDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        private string _FPDesc;
        [JsonProperty("FPDesc")]
        public string FPDesc { get { return _codepageService.fromTadbir(_FPDesc); } set { _FPDesc = _codepageService.toTadbir(value); } }

        private string _UserLogonName;
        [JsonProperty("UserLogonName")]
        public string UserLogonName { get { return _codepageService.fromTadbir(_UserLogonName); } set { _UserLogonName = _codepageService.toTadbir(value); } }

        private string _UserRealName;
        [JsonProperty("UserRealName")]
        public string UserRealName { get { return _codepageService.fromTadbir(_UserRealName); } set { _UserRealName = _codepageService.toTadbir(value); } }

        [JsonProperty("Id")]
        public int Id { get; set; }


        [JsonProperty("WSId")]
        public int WSId { get; set; }



        [JsonProperty("WSRole")]
        public int WSRole { get; set; }
     

        [JsonProperty("FPId")]
        public int FPId { get; set; }


        [JsonProperty("FPNo")]
        public int FPNo { get; set; }
       


        [JsonProperty("SType")]
        public string? SType { get; set; }



        [JsonProperty("UserId")]
        public int UserId { get; set; }
       


        [JsonProperty("Role")]
        public int Role { get; set; }

        [JsonProperty("RoleId")]
        public int RoleId { get; set; }

        [JsonProperty("UserToken")]
        public string UserToken { get; set; }


        [JsonProperty("GroupId")]
        public int GroupId { get; set; }

        [JsonProperty("WebServiceVersion")]
        public float WebServiceVersion { get; set; }

    }
}
