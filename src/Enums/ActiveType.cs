namespace BaseServices.Enums
{
    /// <summary>The Active flag of a tour's customer (__Android__TourCustomer__.Active): 1 is active.</summary>
    public enum ActiveType
    {
        Active = 1,
    }
}
