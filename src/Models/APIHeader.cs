/*
 * Holds header values for one request, such as AppType, ClientVersion, WSId, FPId, UserId, Role
 * and an IsPersian flag; it has only settable properties.
 */
namespace BaseServices.Models
{
    public class APIHeader
    {
        #region Headers
        public int AppType { get; set; }

        public float ClientVersion { get; set; }

        public int WSId { get; set; }

        public int FPId { get; set; }

        public int GroupId { get; set; }

        public int UserId { get; set; }

        public string DeviceModel { get; set; }

        public int Role { get; set; }

        public int RoleId { get; set; }

        public bool IsPersian { get; set; }
        #endregion
    }
}
