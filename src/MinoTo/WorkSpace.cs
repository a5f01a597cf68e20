namespace MinoTo
{
    /// <summary>A workspace (company): MdbPath names its company database.</summary>
    public class WorkSpace
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string MdbPath { get; set; }
        public int WSType { get; set; }
    }

    /// <summary>A user (ugFlag 0) or a group of users.</summary>
    public class Enroll
    {
        public int ugId { get; set; }
        public string ugName { get; set; }
        public int ugFlag { get; set; }
    }
}
