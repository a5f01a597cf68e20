using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Pairs a customer with a user; only _UserName is serialized, under the JSON name "UserName".
    /// </summary>
    public class CustomerAndUser : BaseModel
    {
        /// <summary>
        /// Stores the value exactly as it was set; it is converted only when read through
        /// _UserName.
        /// </summary>
        private string UserName;

        /// <summary>
        /// Id of Customer
        /// </summary>
        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }

        /// <summary>
        /// Id of User
        /// </summary>
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        /// <summary>
        /// نام کاری کاربر بر روی ارتباط مشتری
        /// </summary>
        [JsonProperty("UserName")]
        public string _UserName { get => _codepageService.fromTadbir(UserName); set => UserName = value; }

        /// <summary>
        /// عامل
        /// </summary>
        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
