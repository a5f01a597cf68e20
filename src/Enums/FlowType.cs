namespace BaseServices.Enums
{
    /// <summary>
    /// Values line up with AmountType, where 0 is the physical amount and 1 and 2 are the aux
    /// amounts.
    /// </summary>
    public enum FlowType : int
    {
        // Summary:
        //     Physical Amount
        Amount = 0,
        // Summary:
        //     Aux Amount 1
        AuxAmount1 = 1,
        // Summary:
        //     Aux Amount 2
        AuxAmount2 = 2
    }
}
