namespace BaseServices.Models
{
    /// <summary>
    /// A user as sign-in knows it: MCheckSum changes whenever the user's name or password does,
    /// so sessions opened before the change can be told apart.
    /// </summary>
    public class UserServiceLogin
    {
        public int ugId { get; set; }
        public string UserName { get; set; }
        public string RealName { get; set; }
        public string MCheckSum { get; set; }
        public int ServiceAccess { get; set; }
        public int LastWorkspaceType { get; set; }
        public int LastWorkspaceId { get; set; }
        public int LastFPId { get; set; }
    }
}
