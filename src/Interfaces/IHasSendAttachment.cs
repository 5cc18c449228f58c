namespace AccountancyBookingLibrary.Interfaces
{
    /// <summary>
    /// Marks a web service that sends the booking's Attachment along with it.
    /// </summary>
    public interface IHasSendAttachment
    {
    }
}
