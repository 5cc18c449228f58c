/*
 * Provides the shared base for booking services: a subclass supplies DoBookingService, and callers
 * go through DoBooking or DoBookingWithValidation, which wrap that call and turn exceptions into a
 * Result instead of rethrowing. The constructor creates one Validation instance, and each
 * validated call loads the booking into it before reading its errors. BookingType is set through
 * SetBookingType, and GetName returns Name, which stays none unless a subclass assigns it.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Utilities;
using System;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary
{
    abstract class BookingService : IBookingService
    {
        /// <summary>
        /// Set BookingType to indicate which type of Booking is required!
        /// </summary>
        protected BookingType BookingType { get; set; }
        protected Validation Validation { get; set; }
        /// <summary>
        /// Subclasses do the real work here; both public entry points call it and catch whatever it
        /// throws.
        /// </summary>
        protected abstract Task<Result> DoBookingService(Booking booking);
        protected SoftwareService Name = SoftwareService.none;

        protected BookingService()
        {
            Validation = new Validation();
        }
        /// <summary>
        /// The default accepts any configuration; subclasses override it to check their settings.
        /// </summary>
        public virtual Task<Result> ValidateConfigSettings()
        {
            return Task.FromResult(new Result() { Valid = true });
        }
        /// <summary>
        /// Valid stays true unless Validation.Valid() fails, in which case the validator's errors
        /// are copied into this fresh Result.
        /// </summary>
        private Result ValidateBooking(Booking booking)
        {
            Validation.Setbooking(booking);
            Result result = new Result() { Valid = true };

            if (!Validation.Valid())
            {
                result.Valid = false;
                result.Errors.AddRange(Validation.Errors);
            }

            return result;
        }

        public void SetBookingType(BookingType bookingType) => BookingType = bookingType;

        public async Task<Result> DoBooking(Booking booking)
        {
            // Starts invalid, so a throw leaves Valid false with one error string joining message,
            // source and stack trace.
            Result result = new Result() { Valid = false };
            try { result = await DoBookingService(booking); }
            catch (Exception e) { result.Errors.Add(e.Message + " " + e.Source + " " + e.StackTrace); }
            return result;
        }

        public async Task<Result> DoBookingWithValidation(Booking booking)
        {
            Result result = ValidateBooking(booking);
            try {
                // When validation fails, DoBookingService is skipped and the validation errors are
                // returned.
                if (result.Valid) result = await DoBookingService(booking);
            }
            catch (Exception e)
            {
                // Keeps the exception object and adds only a fixed Dutch user message instead of
                // the stack trace.
                result.Exception = e;
                result.Valid = false;
                result.Errors.Add("Er is iets misgegaan. Neem contact op met Calvador.");
            }
            return result;
        }

        public SoftwareService GetName() => Name;
    }
}
