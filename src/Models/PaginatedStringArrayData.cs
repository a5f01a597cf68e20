namespace BaseServices
{
    /// <summary>The parts of an account vector: account, detail account, cost center, project.</summary>
    public enum AccVectorPart
    {
        Account = 0,
        DetailAcc = 1,
        CostCenter = 2,
        Project = 3,
    }
}
