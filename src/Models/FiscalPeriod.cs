namespace BaseServices.Models
{
    /// <summary>A fiscal period of a workspace's company database.</summary>
    public class FiscalPeriod
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime SDate { get; set; }
        public DateTime EDate { get; set; }
    }

    /// <summary>A user's role in an Android workspace.</summary>
    public class AndroidUser
    {
        public int UserId { get; set; }
        public int WSId { get; set; }
        public int RoleId { get; set; }
        public int Role { get; set; }
    }
}
