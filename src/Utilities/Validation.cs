/*
 * Checks a Booking for required fields and collects a Dutch message for each failure. Callers
 * switch optional checks on through the Enable methods, call Setbooking to clear old errors and
 * set the booking, then call Valid and read Errors. Valid runs each enabled check in a fixed order
 * against the booking, its Relation and its BookingRules, and keeps going after a failure so one
 * call reports every problem. Several checks have getter-only flags that return true and so always
 * run, and the btw card check runs until DisableBtwCard is called. The flags persist, so one
 * instance checks later bookings with the same settings.
 */
using AccountancyBookingLibrary.Entities;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AccountancyBookingLibrary.Utilities
{
    /// <summary>
    /// Booking and Errors are shared by all checks and reset only by Setbooking, so two bookings
    /// checked through one instance must be handled one after the other, each with its own
    /// Setbooking then Valid.
    /// </summary>
    internal class Validation
    {
        /// <summary>
        /// The flags come in three kinds: auto-properties with a private setter, like this one,
        /// start false and are turned on only by their Enable method; getter-only ones below return
        /// true, so Valid always runs those checks and nothing can switch them off; BtwCard starts
        /// true and can only be turned off.
        /// </summary>
        public bool Iban { get; private set; }
        public bool JournalCode { get; private set; }
        public bool BookingCode { get { return true; } }
        public bool CustomerCard { get; private set; }
        public bool BookingRules { get { return true; } }
        public bool RelationCode { get { return true; } }
        public bool InvoiceDate { get { return true; } }
        public bool InvoiceNumber { get { return true; } }
        public bool InvoicePrice { get { return true; } }
        public bool RelationName { get { return true; } }        
        public bool AmountBookingRule { get; private set; }
        public bool BookingRulePrice { get { return true; } }
        public bool BtwPrice { get { return true; } }
        /// <summary>
        /// Starts true, so HasBtwCard runs by default; DisableBtwCard is the only way to skip it,
        /// and nothing in this class turns it back on.
        /// </summary>
        public bool BtwCard { get; private set; } = true;
        public bool BookNumber { get; private set; }
        public bool Description { get; private set; }
        public bool RelationSearchCode { get; private set; }
        public bool RelationCountry { get; private set; }
        public bool RelationStreet { get; private set; }
        public bool RelationZipcode { get; private set; }
        public bool RelationCity { get; private set; }
        public bool RelationBic { get; private set; }
        public bool TransactionDate { get; private set; }
        public bool AmountBooking { get; private set; }        
        public bool WeightBookingRule { get; private set; }
        /// <summary>
        /// Unlike the other switchable flags this one has a public setter, so callers can set it
        /// directly or turn it off again after EnableBtwCode.
        /// </summary>
        public bool BtwCode { get;  set; }

        /// <summary>
        /// Receives one or more messages from each failed check in the order Valid runs them; Valid
        /// only adds to it, and only Setbooking clears it.
        /// </summary>
        public List<string> Errors;
        /// <summary>
        /// Valid checks only this reference for null; its Relation and BookingRules are read
        /// directly by the checks.
        /// </summary>
        private Booking Booking;

        /// <summary>
        /// Initializes a new instance of the <see cref="Validation"/> class.
        /// </summary>
        public Validation()
        {
            // The same list instance is kept for the object's lifetime, so callers holding a
            // reference to Errors see it cleared and refilled on each round.
            this.Errors = new List<string>();
        }

        /// <summary>
        /// Setbookings the specified booking.
        /// </summary>
        /// <param name="booking">The booking.</param>
        public void Setbooking(Booking booking)
        {
            // clear errors
            // new check
            this.Errors.Clear();

            // set booking
            this.Booking = booking;
        }
        /// <summary>
        /// Enable booking quantity
        /// </summary>
        public void EnableAmountBooking()
        {
            // Like every Enable method this only sets a flag, so it can be called before or after
            // Setbooking and stays on for every later booking checked with this instance.
            this.AmountBooking = true;            
        }

        /// <summary>
        /// Enable iban number
        /// used as validator
        /// </summary>
        public void EnableIban()
        {
            // When on, IsValidIban reads Booking.Relation.Iban and reports a missing value and a
            // malformed one with different messages.
            this.Iban = true;
        }

        /// <summary>
        /// Enable journalcode
        /// used as validator
        /// </summary>
        public void EnableJournalCode()
        {
            this.JournalCode = true;
        }

        /// <summary>
        /// Enable customer card
        /// used as validator
        /// </summary>
        public void EnableCustomerCard()
        {
            // Turns on the check of the booking-level CustomerCard string, not a field of
            // Relation.
            this.CustomerCard = true;
        }

        /// <summary>
        /// Enable booking rule amount
        /// used as validator
        /// </summary>
        public void EnableAmountBookingRule()
        {
            // Switches the per-rule Amount check in HasAmount, which is separate from the
            // booking-level Amount check switched by EnableAmountBooking.
            this.AmountBookingRule = true;
        }

        /// <summary>
        /// Enable booknumber
        /// used as validator
        /// </summary>
        public void EnableBookNumber()
        {
            this.BookNumber = true;
        }

        /// <summary>
        /// Enable description
        /// used as validator
        /// </summary>
        public void EnableDescription()
        {
            this.Description = true;
        }

        /// <summary>
        /// Enable relationsearch code
        /// used as validator
        /// </summary>
        public void EnableRelationSearchCode()
        {
            this.RelationSearchCode = true;
        }

        /// <summary>
        /// Enable relationcountry
        /// used as validator
        /// </summary>
        public void EnableRelationCountry()
        {
            this.RelationCountry = true;
        }

        /// <summary>
        /// Enable relationstreet
        /// used as validator
        /// </summary>
        public void EnableRelationStreet()
        {
            this.RelationStreet = true;
        }

        /// <summary>
        /// Enable relationzipcode
        /// used as validator
        /// </summary>
        public void EnableRelationZipcode()
        {
            this.RelationZipcode = true;
        }

        /// <summary>
        /// Enable relationcity 
        /// used as validator
        /// </summary>
        public void EnableRelationCity()
        {
            this.RelationCity = true;
        }

        /// <summary>
        /// Enable relationbic
        /// used as validator
        /// </summary>
        public void EnableRelationBic()
        {
            this.RelationBic = true;
        }

        /// <summary>
        /// Enable transaction date
        /// used as validator
        /// </summary>
        public void EnableTransactionDate()
        {
            // Turns on HasTransaxctionDate, which only tests that Booking.TransactionDate has a
            // value.
            this.TransactionDate = true;
        }       

        /// <summary>
        /// Enable booking rule weight
        /// used as validator
        /// </summary>
        public void EnableBookingRuleWeight()
        {
            // The method name differs from the flag: it sets WeightBookingRule, which makes Valid
            // call HasWeightBookingRule.
            this.WeightBookingRule = true;
        }

        /// <summary>
        /// Enable booking rule btw code
        /// used as validator
        /// </summary>
        public void EnableBtwCode()
        {
            // Sets the same flag that the public BtwCode setter can also change.
            this.BtwCode = true;
        }

        public void DisableBtwCard()
        {
            // Once disabled the btw card check stays off for every later booking checked with this
            // instance.
            this.BtwCard = false;
        }

        /// <summary>
        /// validation for the booking
        /// </summary>
        /// <returns>true on succesful</returns>
        public bool Valid()
        {
            // if no booking is set return false
            if (this.Booking == null)
            {
                // A null booking is the only failure reported and no other check runs; since Valid
                // never clears Errors, calling it again without Setbooking adds this message a
                // second time.
                this.Errors.Add("Boeking mag niet null zijn");
                return false;                
            }

            // if no-one is set return true
            bool valid = true;

            // Each check below is independent: a failure sets valid to false but does not return,
            // so one call collects messages from every failing check instead of stopping at the
            // first.
            if (this.JournalCode)
            {
                if (!this.HasJournalCode(this.Booking.JournalCode))
                {
                    valid = false;
                }
            }
            
            if (this.Iban)
            {
                // Requires Booking.Relation to be non-null; the RelationCode check below reads
                // Relation on every call, so a booking without a Relation cannot get through
                // Valid.
                if (!this.IsValidIban(this.Booking.Relation.Iban))
                {
                    valid = false;
                }
            }

            // BookingCode always returns true, so the ledger check runs on every call;
            // HasBookingCode reads bookingrules.Count, so BookingRules must be at least an empty
            // list, never null.
            if (this.BookingCode)
            {
                if (!this.HasBookingCode(this.Booking.BookingRules))
                {
                    valid = false;
                }
            }

            // True unless DisableBtwCard was called, so by default every rule must carry a Btw
            // with a card.
            if(this.BtwCard)
            {
                if (!this.HasBtwCard(this.Booking.BookingRules))
                {
                    valid = false;
                }
            }

            if (this.CustomerCard)
            {
                if (!this.HasCustomerCard(this.Booking.CustomerCard))
                {
                    valid = false;
                }
            }

            // Empty-list example with default flags: HasBookingCode, HasBtwCard, HasBookingRules,
            // HasBookingRulePrice and HasBtwPrice each add one message, so Errors gets five
            // entries for this single cause.
            if (this.BookingRules)
            {
                if (!this.HasBookingRules(this.Booking.BookingRules))
                {
                    valid = false;
                }
            }
                        
            // RelationCode, InvoiceDate, InvoiceNumber, RelationName and InvoicePrice are
            // getter-only true, so these booking and relation fields are required for every
            // booking.
            if (this.RelationCode)
            {
                if (!this.HasRelationCode(this.Booking.Relation.Code))
                {
                    valid = false;
                }
            }

            if (this.InvoiceDate)
            {
                if (!this.HasInvoiceDate(this.Booking.InvoiceDate))
                {
                    valid = false;
                }
            }

            if (this.InvoiceNumber)
            {
                if (!this.HasInvoiceNumber(this.Booking.InvoiceNumber))
                {
                    valid = false;
                }
            }

            if (this.RelationName)
            {
                if (!this.HasRelationName(this.Booking.Relation.Name))
                {
                    valid = false;
                }
            }

            if (this.InvoicePrice)
            {
                if (!this.HasInvoicePrice(this.Booking.InvoicePrice))
                {
                    valid = false;
                }
            }
            
            // Unlike the BookingRulePrice and BtwPrice checks after it, this per-rule amount check
            // runs only after EnableAmountBookingRule.
            if (this.AmountBookingRule)
            {
                if (!this.HasAmount(this.Booking.BookingRules))
                {
                    valid = false;
                }
            }

            if (this.BookingRulePrice)
            {
                if (!this.HasBookingRulePrice(this.Booking.BookingRules))
                {
                    valid = false;
                }
            }

            // A rule without Btw fails here as well as in HasBtwCard and, when enabled,
            // HasBtwCode, so that one rule can give up to three messages.
            if (this.BtwPrice)
            {
                if (!this.HasBtwPrice(this.Booking.BookingRules))
                {
                    valid = false;
                }
            }

            if (this.BookNumber)
            {
                if (!this.HasBookNumber(this.Booking.BookNumber))
                {
                    valid = false;
                }
            }

            if (this.Description)
            {
                if (!this.HasDescription(this.Booking.Description))
                {
                    valid = false;
                }
            }

            // Relation search code, country, street, zip code, city and bic are optional checks,
            // and each only tests for a null or empty string, not for a format.
            if (this.RelationSearchCode)
            {
                if (!this.HasRelationSearchCode(this.Booking.Relation.SearchCode))
                {
                    valid = false;
                }
            }

            if (this.RelationCountry)
            {
                if (!this.HasRelationCountry(this.Booking.Relation.Country))
                {
                    valid = false;
                }
            }

            if (this.RelationStreet)
            {
                if (!this.HasRelationStreet(this.Booking.Relation.Street))
                {
                    valid = false;
                }
            }

            if (this.RelationZipcode)
            {
                if (!this.HasRelationZipcode(this.Booking.Relation.ZipCode))
                {
                    valid = false;
                }
            }

            if (this.RelationCity)
            {
                if (!this.HasRelationCity(this.Booking.Relation.City))
                {
                    valid = false;
                }
            }

            if (this.RelationBic)
            {
                if (!this.HasRelationBic(this.Booking.Relation.Bic))
                {
                    valid = false;
                }
            }

            if (this.TransactionDate)
            {
                if (!this.HasTransaxctionDate(this.Booking.TransactionDate))
                {
                    valid = false;
                }
            }
            
            // Reads the booking-level Amount, unlike HasAmount, which checks each rule's Amount.
            if (this.AmountBooking)
            {
                if (!this.HasAmountBooking(this.Booking.Amount))
                {
                    valid = false;
                }
            }           
            
            if (this.WeightBookingRule)
            {
                if (!this.HasWeightBookingRule(this.Booking.BookingRules))
                {
                    valid = false;
                }
            }

            if (this.BtwCode)
            {
                if (!this.HasBtwCode(this.Booking.BookingRules))
                {
                    valid = false;
                }
            }
            // Reflects only this run, while Errors may also hold messages from an earlier Valid
            // call on the same booking, since only Setbooking clears it.
            return valid;
        }
        /// <summary>
        /// Only presence is tested, so zero or negative amounts pass.
        /// </summary>
        private bool HasAmountBooking(decimal? amount)
        {
            if (!amount.HasValue)
            {
                this.Errors.Add("Geen Boeking hoeveelheid ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Is valid iban
        /// </summary>
        /// <param name="ibanToValidate">iban string</param>
        /// <returns>bool if its valid</returns>
        private bool IsValidIban(string ibanToValidate)
        {                        
            // A missing value gets its own message and returns early; a value of only spaces
            // passes this test, becomes empty after Trim, and then fails the pattern.
            if (string.IsNullOrEmpty(ibanToValidate))
            {
                this.Errors.Add("Geen iban ingevuld");
                return false;
            }

            // Trim removes only surrounding spaces, so a value written in groups such as "NL00
            // ABCD 1234 5678 90" keeps its inner spaces and fails the pattern.
            string IBAValidatorText = ibanToValidate.Trim().ToUpper();            
            // The pattern is anchored, so the whole value must have the shape. No checksum is
            // calculated, so only the shape is checked. IgnoreCase overlaps with the ToUpper above.
            var match = Regex.Match(IBAValidatorText, @"^[a-zA-Z]{2}[0-9]{2}[a-zA-Z0-9]{4}[0-9]{7}([a-zA-Z0-9]?){0,16}$", RegexOptions.IgnoreCase);
            // Example: "NL00ABCD1234567890" is 2 letters, 2 digits, 4 alphanumerics, 7 digits
            // (1234567) and 3 trailing characters, so it matches; the pattern accepts 15 to 31
            // characters in all. The empty case already returned above, so only the match result
            // decides here.
            if (!match.Success && !string.IsNullOrEmpty(ibanToValidate))
            {
                this.Errors.Add("Ongeldige iban ingevuld");
                return false;
            }
            return true;            
        }

        /// <summary>
        /// has valid journalcode
        /// </summary>
        /// <param name="journalCode"></param>
        /// <returns></returns>
        private bool HasJournalCode(string journalCode)
        {
            // IsNullOrEmpty does not trim, so a code of only spaces passes; the same holds for
            // every string check in this class.
            if (string.IsNullOrEmpty(journalCode))
            {
                this.Errors.Add("Geen dagboekcode ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has decription on booking
        /// </summary>
        /// <param name="description"></param>
        /// <returns></returns>
        private bool HasDescription(string description)
        {
            if (string.IsNullOrEmpty(description))
            {
                this.Errors.Add("Geen beschrijving ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has bookingcodes in the bookingrules
        /// </summary>
        /// <param name="bookingrules"></param>
        /// <returns></returns>
        private bool HasBookingCode(List<BookingRule> bookingrules)
        {
            bool valid = true;
            // An empty list fails with one message and skips the loop.
            if (bookingrules.Count == 0)
            {
                this.Errors.Add("Geen grootboek in boekingregels");
                return false;
            }
            // Unlike the other per-rule checks this loop has no break, so each rule without a
            // ledger adds its own message; three such rules give three entries.
            foreach (BookingRule br in bookingrules)
            {
                if (string.IsNullOrEmpty(br.Ledger))
                {
                    valid = false;
                    this.Errors.Add("Geen grootboek " + br.Ledger + " in boekingregels");
                }
            }
            return valid;
        }
        /// <summary>
        /// Has btw cards in the bookingrules
        /// </summary>
        /// <param name="bookingrules"></param>
        /// <returns></returns>
        private bool HasBtwCard(List<BookingRule> bookingrules)
        {
            bool valid = true;
            if (bookingrules.Count == 0)
            {
                this.Errors.Add("Geen btwkaart in boekingregels");
                return false;
            }
            foreach (BookingRule br in bookingrules)
            {
                // A rule whose Btw is null counts the same as one with an empty card; the loop
                // stops at the first failing rule, so at most one message is added however many
                // rules lack a card.
                if (br.Btw != null)
                {
                    if (string.IsNullOrEmpty(br.Btw.Card))
                    {
                        valid = false;
                        this.Errors.Add("Geen btwkaart in boekingregels");
                        break;
                    }                    
                }
                else
                {
                    valid = false;
                    this.Errors.Add("Geen btwkaart in boekingregels");
                    break;
                }
            }
            return valid;
        }

        /// <summary>
        /// Has customer cards on the booking
        /// </summary>
        /// <param name="customerCard"></param>
        /// <returns></returns>
        private bool HasCustomerCard(string customerCard)
        {
            // Checked on the booking itself; the message points the user to the purchase and sales
            // book settings of the administration.
            if (string.IsNullOrEmpty(customerCard))
            {
                this.Errors.Add("Geen in- en/of verkoopboek ingevuld bij de administratie");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Has bookingrules in the booking
        /// </summary>
        /// <param name="bookingrules"></param>
        /// <returns></returns>
        private bool HasBookingRules(List<BookingRule> bookingrules)
        {
            bool valid = true;
            // Only tests for an empty list; the content of each rule is left to the other rule
            // checks.
            if (bookingrules.Count == 0)
            {
                valid = false;
                this.Errors.Add("Geen boekingregels");
            }                        
            return valid;
        }

        /// <summary>
        /// Has relationcode on the booking
        /// </summary>
        /// <param name="relationCode"></param>
        /// <returns></returns>
        private bool HasRelationCode(string relationCode)
        {
            if (string.IsNullOrEmpty(relationCode))
            {
                this.Errors.Add("Geen relatiecode ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has relationname on the booking
        /// </summary>
        /// <param name="relationname"></param>
        /// <returns></returns>
        private bool HasRelationName(string relationname)
        {
            if (string.IsNullOrEmpty(relationname))
            {
                this.Errors.Add("Geen relatienaam ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has invoice date on the booking
        /// </summary>
        /// <param name="invoiceDate"></param>
        /// <returns></returns>
        private bool HasInvoiceDate(DateTime? invoiceDate)
        {
            // Any DateTime passes, including DateTime.MinValue; only a missing value fails.
            if (!invoiceDate.HasValue)
            {
                this.Errors.Add("Geen factuurdatum ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has invoicenumber on the booking
        /// </summary>
        /// <param name="invoiceNumber"></param>
        /// <returns></returns>
        private bool HasInvoiceNumber(string invoiceNumber)
        {
            if (string.IsNullOrEmpty(invoiceNumber))
            {
                this.Errors.Add("Geen factuurnummer ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has invoice price on the booking
        /// </summary>
        /// <param name="invoicePrice"></param>
        /// <returns></returns>
        private bool HasInvoicePrice(decimal? invoicePrice)
        {
            // Zero and negative invoice prices pass; only a missing value fails.
            if (!invoicePrice.HasValue)
            {
                this.Errors.Add("Geen factuurprijs ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has amount on all the booking rules
        /// </summary>
        /// <param name="bookingrules"></param>
        /// <returns></returns>
        private bool HasAmount(List<BookingRule> bookingrules)
        {
            bool valid = true;
            if (bookingrules.Count == 0)
            {
                this.Errors.Add("Geen hoeveelheid in boekingregels");
                return false;
            }
            foreach (BookingRule br in bookingrules)
            {
                // Stops at the first rule without an amount, so at most one message is added; an
                // amount of zero passes.
                if (!br.Amount.HasValue)
                {
                    valid = false;
                    this.Errors.Add("Geen hoeveelheid in boekingregels");
                    break;
                }
            }
            return valid;
        }

        /// <summary>
        /// Has pricebefore on all bookngrules
        /// </summary>
        /// <param name="bookingrules"></param>
        /// <returns></returns>
        private bool HasBookingRulePrice(List<BookingRule> bookingrules)
        {
            bool valid = true;
            if (bookingrules.Count == 0)
            {
                this.Errors.Add("Geen boekingprijs in boekingregels");
                return false;
            }
            foreach (BookingRule br in bookingrules)
            {
                // The field tested is PriceExclusive; a zero price passes.
                if (!br.PriceExclusive.HasValue)
                {
                    valid = false;
                    this.Errors.Add("Geen boekingprijs in boekingregels");
                    break;
                }
            }
            return valid;
        }

        /// <summary>
        /// Has price on btw in bookingrules
        /// </summary>
        /// <param name="bookingrules"></param>
        /// <returns></returns>
        private bool HasBtwPrice(List<BookingRule> bookingrules)
        {
            bool valid = true;
            if (bookingrules.Count == 0)
            {
                this.Errors.Add("Geen btwprijs in boekingregels");
                return false;
            }
            foreach (BookingRule br in bookingrules)
            {
                // Stops at the first rule whose Btw is null or has no Price, adding one message in
                // either case.
                if (br.Btw != null)
                {
                    if (!br.Btw.Price.HasValue)
                    {
                        valid = false;
                        this.Errors.Add("Geen btwprijs in boekingregels");
                        break;
                    }
                }
                else
                {
                    valid = false;
                    this.Errors.Add("Geen btwprijs in boekingregels");
                    break;
                }
            }
            return valid;
        }

        /// <summary>
        /// Hase booknumber on booking
        /// </summary>
        /// <param name="bookNumber"></param>
        /// <returns></returns>
        private bool HasBookNumber(string bookNumber)
        {
            if (string.IsNullOrEmpty(bookNumber))
            {
                this.Errors.Add("Geen boeknummer ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has relationsearchcode in booking
        /// </summary>
        /// <param name="searchCode"></param>
        /// <returns></returns>
        private bool HasRelationSearchCode(string searchCode)
        {
            if (string.IsNullOrEmpty(searchCode))
            {
                this.Errors.Add("Geen zoekcode klant ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has Relationcountry in booking
        /// </summary>
        /// <param name="country"></param>
        /// <returns></returns>
        private bool HasRelationCountry(string country)
        {
            // Country is not compared with any list of countries; any non-empty string passes.
            if (string.IsNullOrEmpty(country))
            {
                this.Errors.Add("Geen land bij klant ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has relationstreet in booking
        /// </summary>
        /// <param name="street"></param>
        /// <returns></returns>
        private bool HasRelationStreet(string street)
        {
            if (string.IsNullOrEmpty(street))
            {
                this.Errors.Add("Geen straat bij klant ingevuld");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Has relationzipcode in booking
        /// </summary>
        /// <param name="zipcode"></param>
        /// <returns></returns>
        private bool HasRelationZipcode(string zipcode)
        {
            if (string.IsNullOrEmpty(zipcode))
            {
                this.Errors.Add("Geen postcode bij klant ingevuld ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has relationcity in booking
        /// </summary>
        /// <param name="city"></param>
        /// <returns></returns>
        private bool HasRelationCity(string city)
        {
            if (string.IsNullOrEmpty(city))
            {
                this.Errors.Add("Geen stad/dorp bij klant ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has relationbic in booking
        /// </summary>
        /// <param name="bic"></param>
        /// <returns></returns>
        private bool HasRelationBic(string bic)
        {
            if (string.IsNullOrEmpty(bic))
            {
                this.Errors.Add("Geen bic bij klant ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has transaction date in booking
        /// </summary>
        /// <param name="transactionDate"></param>
        /// <returns></returns>
        private bool HasTransaxctionDate(DateTime? transactionDate)
        {
            // Only a missing value fails; the date is not compared with the invoice date.
            if (!transactionDate.HasValue)
            {
                this.Errors.Add("Geen transactiedatum ingevuld");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has weight on the booking rule
        /// </summary>
        /// <param name="bookingrules"></param>
        /// <returns></returns>
        private bool HasWeightBookingRule(List<BookingRule> bookingrules)
        {
            bool valid = true;
            if (bookingrules.Count == 0)
            {
                this.Errors.Add("Geen gewicht in boekingregels");
                return false;
            }
            foreach (BookingRule br in bookingrules)
            {
                // Stops at the first rule without a weight; a weight of zero passes.
                if (!br.Weight.HasValue)
                {
                    valid = false;
                    this.Errors.Add("Geen gewicht in boekingregels");
                    break;
                }
            }
            return valid;
        }

        /// <summary>
        /// Has btwcode in all booking rules
        /// </summary>
        /// <param name="bookingrules"></param>
        /// <returns></returns>
        private bool HasBtwCode(List<BookingRule> bookingrules)
        {
            bool valid = true;
            if (bookingrules.Count == 0)
            {
                this.Errors.Add("Geen btwcode in boekingregels");
                return false;
            }
            foreach (BookingRule br in bookingrules)
            {
                // Like HasBtwCard, a null Btw and an empty Code give the same message, and the
                // loop stops after the first failing rule.
                if (br.Btw != null)
                {
                    if (string.IsNullOrEmpty(br.Btw.Code))
                    {
                        valid = false;
                        this.Errors.Add("Geen btwcode in boekingregels");
                        break;
                    }
                }
                else
                {
                    valid = false;
                    this.Errors.Add("Geen btwcode in boekingregels");
                    break;
                }
            }
            return valid;
        }
    }
}
