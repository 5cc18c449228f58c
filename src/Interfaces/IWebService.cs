namespace AccountancyBookingLibrary.Interfaces
{
    /// <summary>
    /// Marks a service that books straight into the package through its web service.
    /// </summary>
    public interface IWebService
    {
    }
}
