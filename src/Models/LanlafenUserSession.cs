namespace BaseServices.Models
{
    /// <summary>One signed-in session of a user, as kept in the system database.</summary>
    public class LanlafenUserSession
    {
        public Guid SessionId { get; set; }
        public int UserId { get; set; }
        public string AppName { get; set; }
        public string IpAddress { get; set; }
        public DateTime LoginTime { get; set; }
        public DateTime LastRenewal { get; set; }
        public DateTime ValidUntil { get; set; }
        public string UserLoginMCheckSum { get; set; }
        public string Token { get; set; }
        public LanlafenServiceAccesType ServiceAccessType { get; set; }
        public string Language { get; set; }
        public int CurrentWorkspaceId { get; set; }
        public int CurrentFPId { get; set; }
    }

    /// <summary>Names a session: its user and id.</summary>
    public class TadbirUserSessionModel
    {
        public int UserId { get; set; }
        public Guid SessionId { get; set; }
    }
}
