/*
 * Posts sales and purchase bookings to the SnelStart B2B web service through its client library.
 * DoBookingService first runs Check, which loads the country table and then, in parallel, finds or
 * creates the relation and looks up every ledger number. The ids it finds are kept in fields that
 * the Create methods read when they build the service model. That model is sent with a create
 * call. The attachment is sent against the new booking id only if that call returns 201 Created
 * and the booking carries an attachment. Non-success status codes are reported through Result
 * objects whose Valid flag and Errors list are merged upward at each step.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Utilities;
using SnelStart.B2B.V2.Client;
using SnelStart.B2B.V2.Client.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Services.WebService
{
    /// <summary>
    /// Holds state that Check fills in: the relation id and the ledger and country tables. For each
    /// booking, Check must run before the Create methods. The ledger and country tables persist
    /// across bookings on the same instance, while the relation id is overwritten by each check.
    /// </summary>
    internal class SnelStartWebservice : BookingService, IWebService, IHasSendAttachment
    {

        private readonly B2BClient _snelstartClient;
        private readonly string _subscriptionKey = "YOUR_SUBSCRIPTION_KEY";
        /// <summary>
        /// Maps ledger numbers, exactly as given in BookingRule.Ledger, to service ids.
        /// GetLedgerCodeAsync fills it and nothing removes entries, so it only grows over the
        /// instance's lifetime.
        /// </summary>
        private readonly Dictionary<string, Guid> _validLedgercode;
        /// <summary>
        /// Maps country codes to service ids. It is filled once by GetCountriesAsync.
        /// </summary>
        private readonly Dictionary<string, Guid> _countryCodes;
        /// <summary>
        /// Id of the relation for the current booking. CheckCustomerCodeAsync writes it and the
        /// Create methods read it as the Klant or Leverancier id. It keeps its previous value when
        /// both lookup and creation fail.
        /// </summary>
        private Guid _customerCode;

        public SnelStartWebservice (string koppelsleutel)
        {
            Name = SoftwareService.snelstart_WebService;

            // The subscription key and the koppelsleutel together form the client configuration.
            // This one client serves every request from the instance, including the two checks
            // that run concurrently.
            var config = new Config(_subscriptionKey, koppelsleutel);
            _snelstartClient = new B2BClient(config);
            _validLedgercode = new Dictionary<string, Guid>();
            _countryCodes = new Dictionary<string, Guid>();
        }


        /// <summary>
        /// Reports valid whenever AuthorizeAsync completes. No status is inspected here, so any
        /// exception it throws reaches the caller unchanged.
        /// </summary>
        public override async Task<Result> ValidateConfigSettings()
        {
           await _snelstartClient.AuthorizeAsync();
           return new Result() { Valid = true };
        }

        protected override async Task<Result> DoBookingService(Booking booking)
        {
           // Starts valid with Result left at Guid.Empty. Each failing stage clears Valid and
           // appends its errors, and later stages are skipped, so the caller sees only the
           // messages of the stage that failed.
           CalvadorResult<Guid> bookingResult = new CalvadorResult<Guid>() { Valid = true };
           Result check = await Check(booking);
            if (check.Valid)
            {
                // BookingType comes from the base class. For a value other than Sales or Purchase
                // no booking is built or posted, and Result stays Guid.Empty.
                switch (BookingType)
                {
                    case BookingType.Sales:
                        VerkoopBoekingModel salesBooking = CreateSalesBooking(booking);
                        CalvadorResult<Guid> resultSalesBooking = await SendSalesBookingAsync(salesBooking);
                        if ( !resultSalesBooking.Valid)
                        {
                            bookingResult.Valid = false;
                            bookingResult.Errors.AddRange(resultSalesBooking.Errors);
                        }
                        else
                        {
                            bookingResult.Result= resultSalesBooking.Result;
                        }
                        break;

                    case BookingType.Purchase:
                        InkoopboekingModel purchaseBooking = CreatePurchaseBooking(booking);
                        CalvadorResult<Guid> resultPurchaseBooking = await SendPurchaseBookingAsync(purchaseBooking);
                        if (!resultPurchaseBooking.Valid)
                        {
                            bookingResult.Valid = false;
                            bookingResult.Errors.AddRange(resultPurchaseBooking.Errors);
                        }
                        else
                        {
                            bookingResult.Result = resultPurchaseBooking.Result;
                        }
                        break;
                }

                // The attachment goes second because it needs the booking id returned by the
                // create call as its parent.
                if ((bookingResult.Valid) && (booking.Attachment != null))
                {
                    Result resultAttachment = await SendAttachment(bookingResult.Result, booking);
                    if (!resultAttachment.Valid)
                    {
                        // An attachment failure marks the whole result invalid, although the
                        // booking was already created and bookingResult.Result still holds its id.
                        bookingResult.Valid = false;
                        bookingResult.Errors.AddRange(resultAttachment.Errors);
                    }
                }
            }
            else
            {
                bookingResult.Valid = false;
                bookingResult.Errors.AddRange(check.Errors);
            }
            return bookingResult;
        }

        /// <summary>
        /// Both branches send the same payload and differ only in the operations object and the
        /// model type. Any BookingType other than Sales goes to the purchase attachment endpoint.
        /// Only 201 Created counts as success, and the response body is appended to the error text.
        /// </summary>
        private async Task<Result> SendAttachment(Guid boekingid, Booking booking)
        {
            Result bookingResult = new Result() { Valid = true };
            if (BookingType == BookingType.Sales)
            {
                IVerkoopboekingBijlagesOperations operations = _snelstartClient.VerkoopboekingBijlages;
                // The file name is built from the invoice number, for example invoice A17 gives
                // factuurA17.pdf. Content is the attachment bytes as held on the booking.
                Response<VerkoopBoekingBijlageContentModel> result = await operations.CreateAsync(new VerkoopBoekingBijlageContentModel()
                {
                    ParentIdentifier = boekingid,
                    FileName = "factuur" + booking.InvoiceNumber + ".pdf",
                    Content = booking.Attachment
                });
                if (result.HttpStatusCode != HttpStatusCode.Created)
                {
                    bookingResult.Errors.Add("Fout bij webservice bij versturen bijlage " + result.ResponseBody);
                    bookingResult.Valid = false;
                    return bookingResult;
                }
            }
            else
            {
                IInkoopBoekingBijlagesOperations operations = _snelstartClient.InkoopboekingBijlages;
                Response<InkoopBoekingBijlageContentModel> result = await operations.CreateAsync(new InkoopBoekingBijlageContentModel()
                {
                    ParentIdentifier = boekingid,
                    FileName = "factuur" + booking.InvoiceNumber + ".pdf",
                    Content = booking.Attachment
                });
                if (result.HttpStatusCode != HttpStatusCode.Created)
                {
                    bookingResult.Errors.Add("Fout bij webservice bij versturen bijlage " + result.ResponseBody);
                    bookingResult.Valid = false;
                    return bookingResult;
                }
            }
            return bookingResult;
        }

        /// <summary>
        /// Builds the purchase model from the booking. Every booking rule gives one line, but a VAT
        /// entry only when the rule has Btw, so the Btw array can be shorter than Boekingsregels.
        /// InvoicePrice, InvoiceDate and each rule's PriceExclusive are read with .Value, which
        /// throws InvalidOperationException when any of them is null.
        /// </summary>
        private InkoopboekingModel CreatePurchaseBooking(Booking booking)
        {
            InkoopboekingModel inkoopboeking = new InkoopboekingModel()
            {
                Leverancier = new RelatieIdentifierModel(),
                Factuurbedrag = booking.InvoicePrice.Value,
                Factuurdatum = booking.InvoiceDate.Value,
                Factuurnummer = booking.InvoiceNumber,
                Boekstuk = booking.BookNumber,
                Omschrijving = booking.Description
            };
            List<BtwBoekingModel> btwboekingenmodel = new List<BtwBoekingModel>();
            List<InkoopboekingRegelModel> boekingsregelsmodel = new List<InkoopboekingRegelModel>();
            foreach (BookingRule bookingrule in booking.BookingRules)
            {
                // The ledger identifier object is created up front so its Id can be filled in
                // after the VAT handling.
                InkoopboekingRegelModel inkoopboekingregel = new InkoopboekingRegelModel() { Grootboek = new GrootboekIdentifierModel() };
                if (bookingrule.Btw != null)
                {
                    BtwBoekingModel btwboekingregel = new BtwBoekingModel();
                    // When the code does not parse as an integer, BtwSoort keeps its default enum
                    // value, and that value still goes through the switch below.
                    if (int.TryParse(bookingrule.Btw.Code, out int code)) btwboekingregel.BtwSoort = (BtwBoekingSoortModel)code;
                    // Maps the booking VAT type to the line VAT type; the four basic types map
                    // one-to-one, as for sales. Cases that only break leave the line's BtwSoort
                    // unset. Values outside the listed cases fall back to HoogLaag.
                    switch (btwboekingregel.BtwSoort)
                    {
                        case BtwBoekingSoortModel.HoogLaag:
                            inkoopboekingregel.BtwSoort = BtwSoortModel.HoogLaag;
                            break;
                        case BtwBoekingSoortModel.Hoog:
                            inkoopboekingregel.BtwSoort = BtwSoortModel.Hoog;
                            break;
                        case BtwBoekingSoortModel.Laag:
                            inkoopboekingregel.BtwSoort = BtwSoortModel.Laag;
                            break;
                        case BtwBoekingSoortModel.Nihil:
                            inkoopboekingregel.BtwSoort = BtwSoortModel.Nihil;
                            break;
                        case BtwBoekingSoortModel.BtwVerlegd:
                            break;
                        case BtwBoekingSoortModel.BtwVerleggingBuitenEU:
                            break;
                        case BtwBoekingSoortModel.Overig:
                            break;
                        case BtwBoekingSoortModel.BtwVerleggingBinnenEU:
                            break;
                        default:
                            inkoopboekingregel.BtwSoort = BtwSoortModel.HoogLaag;
                            break;
                    }
                    // The VAT amount is taken as given and is not checked against the line amount.
                    btwboekingregel.BtwBedrag = bookingrule.Btw.Price.Value;
                    btwboekingenmodel.Add(btwboekingregel);
                }
                inkoopboekingregel.Bedrag = bookingrule.PriceExclusive.Value;
                // Every line gets the booking's description, not a per-rule text.
                inkoopboekingregel.Omschrijving = booking.Description;
                // This scans the dictionary for the rule's ledger. A missing key would yield the
                // default pair and so Guid.Empty, but after a passing Check every rule's ledger
                // has been stored.
                inkoopboekingregel.Grootboek.Id = _validLedgercode.Where(x => x.Key == bookingrule.Ledger).FirstOrDefault().Value;
                boekingsregelsmodel.Add(inkoopboekingregel);
            }
            inkoopboeking.Btw = btwboekingenmodel.ToArray();
            inkoopboeking.Boekingsregels = boekingsregelsmodel.ToArray();
            // The supplier id comes from the field set during Check, so building a booking without
            // a prior check reuses whatever relation was resolved last.
            inkoopboeking.Leverancier.Id = _customerCode;
            return inkoopboeking;
        }

        /// <summary>
        /// Only 201 Created is success, in which case the id of the created booking is returned.
        /// Any other status, including 200, becomes an error that carries the response body.
        /// </summary>
        private async Task<CalvadorResult<Guid>> SendPurchaseBookingAsync(InkoopboekingModel inkoopBoekingModel)
        {

            CalvadorResult<Guid> response = new CalvadorResult<Guid>() { Valid = true };
            Response<InkoopboekingModel> result = await _snelstartClient.Inkoopboekingen.CreateAsync(inkoopBoekingModel);
            if (result.HttpStatusCode == HttpStatusCode.Created)
            {
                response.Result = result.Result.Id;
                return response;
            }
            else
            {
                response.Errors.Add("Fout bij webservice aanmaken inkoopboeking " + result.ResponseBody);
                response.Valid = false;
                return response;
            }
        }

        /// <summary>
        /// Mirrors CreatePurchaseBooking for the sales models. The same rules apply: one line per
        /// rule, a VAT entry only for rules with Btw, a ledger id from the cached table, and the
        /// customer id from the field set during Check.
        /// </summary>
        private VerkoopBoekingModel CreateSalesBooking(Booking booking)
        {
            VerkoopBoekingModel verkoopboeking = new VerkoopBoekingModel()
            {
                Klant = new RelatieIdentifierModel(),
                Factuurbedrag = booking.InvoicePrice.Value,
                Factuurdatum = booking.InvoiceDate.Value,
                Factuurnummer = booking.InvoiceNumber,
                Boekstuk = booking.BookNumber,
                Omschrijving = booking.Description                
            };
            List<VerkoopBoekingBtwRegelModel> btwboekingenmodel = new List<VerkoopBoekingBtwRegelModel>();
            List<VerkoopBoekingRegelModel> boekingsregelsmodel = new List<VerkoopBoekingRegelModel>();
            foreach (BookingRule bookingrule in booking.BookingRules)
            {
                VerkoopBoekingRegelModel verkoopboekingregel = new VerkoopBoekingRegelModel() { Grootboek = new GrootboekIdentifierModel() };
                if (bookingrule.Btw != null)
                {
                    VerkoopBoekingBtwRegelModel btwboekingregel = new VerkoopBoekingBtwRegelModel();
                    if (int.TryParse(bookingrule.Btw.Code, out int code)) btwboekingregel.BtwSoort = (VerkoopBoekingBtwSoortModel)code;
                    // Maps the four basic types one-to-one, as on the purchase side. Here Verm is
                    // among the cases that leave the line's BtwSoort unset.
                    switch (btwboekingregel.BtwSoort)
                    {
                        case VerkoopBoekingBtwSoortModel.HoogLaag:
                            verkoopboekingregel.BtwSoort = BtwSoortModel.HoogLaag;
                            break;
                        case VerkoopBoekingBtwSoortModel.Hoog:
                            verkoopboekingregel.BtwSoort = BtwSoortModel.Hoog;
                            break;
                        case VerkoopBoekingBtwSoortModel.Laag:
                            verkoopboekingregel.BtwSoort = BtwSoortModel.Laag;
                            break;
                        case VerkoopBoekingBtwSoortModel.Nihil:
                            verkoopboekingregel.BtwSoort = BtwSoortModel.Nihil;
                            break;
                        case VerkoopBoekingBtwSoortModel.Verm:
                            break;
                        case VerkoopBoekingBtwSoortModel.BtwVerlegd:
                            break;
                        case VerkoopBoekingBtwSoortModel.BtwVerleggingBuitenEU:
                            break;
                        case VerkoopBoekingBtwSoortModel.Overig:
                            break;
                        default:
                            verkoopboekingregel.BtwSoort = BtwSoortModel.HoogLaag;
                            break;
                    }
                    btwboekingregel.BtwBedrag = bookingrule.Btw.Price.Value;
                    btwboekingenmodel.Add(btwboekingregel);
                }
                verkoopboekingregel.Bedrag = bookingrule.PriceExclusive.Value;
                verkoopboekingregel.Omschrijving = booking.Description;
                // Guid.Empty only results for a ledger that GetLedgerCodeAsync did not store,
                // which a passing Check rules out.
                verkoopboekingregel.Grootboek.Id = _validLedgercode.Where(x => x.Key == bookingrule.Ledger).FirstOrDefault().Value;
                boekingsregelsmodel.Add(verkoopboekingregel);
            }

            verkoopboeking.Btw = btwboekingenmodel.ToArray();
            verkoopboeking.Boekingsregels = boekingsregelsmodel.ToArray();
            verkoopboeking.Klant.Id = _customerCode;
            return verkoopboeking;
        }

        private async Task<CalvadorResult<Guid>> SendSalesBookingAsync(VerkoopBoekingModel verkoopBoekingModel)
        {

            CalvadorResult<Guid> response = new CalvadorResult<Guid>() { Valid = true };

            // The created booking's id in result.Result is what SendAttachment later uses as
            // ParentIdentifier.
            Response<VerkoopBoekingModel> result = await _snelstartClient.Verkoopboekingen.CreateAsync(verkoopBoekingModel);
            if (result.HttpStatusCode == HttpStatusCode.Created)
            {
                response.Result = result.Result.Id;
                return response;
            }
            else
            {
                response.Errors.Add("Fout bij webservice aanmaken verkoopboeking " + result.ResponseBody);
                response.Valid = false;
                return response;
            }
        }

        /// <summary>
        /// Looks the relation up first and tries to create it when the lookup fails for any reason,
        /// including a non-OK status or several matches. The lookup errors are copied before the
        /// create attempt, so a successful creation still returns Valid with those messages
        /// attached.
        /// </summary>
        private async Task<Result> CheckCustomerCodeAsync(Relation relation)
        {
            Result response = new Result() { Valid = true };
            CalvadorResult<Guid> customer = await GetCustomerCodeAsync(relation);
            if (customer.Valid)
            {
                _customerCode = customer.Result;
                return response;
            }
            else
            {
                foreach (var error in customer.Errors)
                    response.Errors.Add(error);
                // Creation needs the country table that Check loads beforehand. Without it every
                // attempt fails with the invalid country code error.
                CalvadorResult<Guid> newCustomer = await AddCustomerAsync(relation);
                if (newCustomer.Valid)
                {
                    _customerCode = newCustomer.Result;
                }
                else
                {
                    foreach (var error in newCustomer.Errors)
                        response.Errors.Add(error);
                    response.Valid = false;
                }
            }
            return response;
        }

        /// <summary>
        /// Filters relations by type and code. For example, a sales booking with relation code 1001
        /// sends "$filter=Relatiesoort/any(r:r eq 'Klant') and Relatiecode eq 1001". The code is
        /// inserted without quotes, so the request is built for a numeric code.
        /// </summary>
        private async Task<CalvadorResult<Guid>> GetCustomerCodeAsync(Relation relation)
        {
            CalvadorResult<Guid> response = new CalvadorResult<Guid>() {Valid=true };
            // The type stays empty for a BookingType other than Sales or Purchase, and the filter
            // then compares against ''.
            string customertype = string.Empty;
            switch (BookingType)
            {
                case BookingType.Sales:
                    customertype = "Klant";
                    break;
                case BookingType.Purchase:
                    customertype = "Leverancier";
                    break;
            }
            Response<RelatieModel[]> customers = await _snelstartClient.Relaties.GetAsync($"$filter=Relatiesoort/any(r:r eq '{customertype}') and Relatiecode eq {relation.Code}");
            if (customers.HttpStatusCode == HttpStatusCode.OK)
            {
                // Requires exactly one match. Both zero and two or more matches give the same
                // not-found error, which makes the caller try to create the relation.
                if ((customers.Result.Length > 0) && (customers.Result.Length < 2))
                {
                    response.Result = customers.Result[0].Id;
                }
                else
                {
                    response.Valid = false;
                    response.Errors.Add("Klant bestaat niet");
                    return response;
                }
            }
            else
            {
                response.Valid = false;
                response.Errors.Add("fout bij webservice opvragen klantcode " + customers.ResponseBody);
            }
            return response;
        }

        /// <summary>
        /// Builds the relation model, attaches the service's country id and posts it. Only 201
        /// Created yields the new relation's id.
        /// </summary>
        private async Task<CalvadorResult<Guid>> AddCustomerAsync(Relation relation)
        {
            CalvadorResult<Guid> response = new CalvadorResult<Guid>() { Valid = true };
            RelatieModel relatieModel = CreateCustomer(relation);
            // The country is upper-cased before lookup, for example "nl" is looked up as "NL". The
            // dictionary keys are stored as the service returned them, and the lookup compares
            // them case-sensitively.
            if (_countryCodes.ContainsKey(relation.Country.ToUpper()))
                relatieModel.VestigingsAdres.Land = new LandIdentifierModel() { Id = _countryCodes[relation.Country.ToUpper()] };
            else
            {
                response.Valid = false;
                response.Errors.Add("Fout bij webservice aanmaken klant ongeldige landcode");
                return response;
            }
            Response<RelatieModel> result = await _snelstartClient.Relaties.CreateAsync(relatieModel);
            if (result.HttpStatusCode == HttpStatusCode.Created)
            {
                response.Result = result.Result.Id;
                return response;
            }
            else
            {
                response.Errors.Add("Fout bij webservice aanmaken klant " + result.ResponseBody);
                response.Valid = false;
                return response;
            }
        }

        /// <summary>
        /// The same street, place, zip code and contact person fill both the correspondence and the
        /// establishment address. RelatieSoort starts empty and gets one entry by booking type
        /// below.
        /// </summary>
        private RelatieModel CreateCustomer(Relation relation)
        {
            RelatieModel relatieModel = new RelatieModel()
            {
                RelatieSoort = new List<string>(),
                CorrespondentieAdres = new AdresModel()
                {
                    Contactpersoon = relation.ContactPerson,
                    Plaats = relation.City.SetMaxLenght(50),
                    Postcode = relation.ZipCode,
                    Straat = relation.Street + " " + relation.HouseNumber
                },
                VestigingsAdres = new AdresModel()
                {
                    Contactpersoon = relation.ContactPerson,
                    Plaats = relation.City.SetMaxLenght(50),
                    Postcode = relation.ZipCode,
                    Straat = relation.Street + " " + relation.HouseNumber
                },
                Relatiecode = int.TryParse(relation.Code, out int code) ? code : 0,
                Naam = relation.Name.SetMaxLenght(50),
                ModifiedOn = DateTime.Now,
                Telefoon = relation.Telephone,
                MobieleTelefoon = relation.Mobile,
                Email = relation.Email,
                BtwNummer = relation.VatNumber.Contains(".") ? relation.VatNumber.Replace(".", "") : relation.VatNumber,
                Nonactief = false,
                KvkNummer = relation.Kvk,
                UblBestandAlsBijlage = false,
                Memo = "",
                Iban = relation.Iban,
                Bic = relation.Bic,
                WebsiteUrl = relation.WebsiteUrl.SetMaxLenght(100)
            };
            // Sets the same relation type that GetCustomerCodeAsync filters on, so a relation
            // created here matches that lookup on a later booking. Other booking types leave the
            // list empty.
            switch (BookingType)
            {
                case BookingType.Sales:
                    relatieModel.RelatieSoort.Add("Klant");
                    break;
                case BookingType.Purchase:
                    relatieModel.RelatieSoort.Add("Leverancier");
                    break;
            }
            return relatieModel;
        }

        /// <summary>
        /// Sends one request per booking rule, so a ledger used by several rules is queried again
        /// each time but stored once. The loop continues after a failure, so every unknown or
        /// failed ledger adds its own error.
        /// </summary>
        private async Task<Result> GetLedgerCodeAsync(List<BookingRule> bookingRules)
        {

            Result response = new Result() { Valid = true };
            foreach (BookingRule bookingrule in bookingRules)
            {
                // The ledger number is inserted unquoted into the filter on Nummer, for example
                // rule ledger 8000 gives "$filter=Nummer eq 8000".
                Response<GrootboekModel[]> ledger = await _snelstartClient.Grootboeken.GetAsync($"$filter=Nummer eq {bookingrule.Ledger}");
                if (ledger.HttpStatusCode == HttpStatusCode.OK)
                {
                    // As with relations, exactly one match is required. Zero or several matches
                    // count as an unknown ledger.
                    if ((ledger.Result.Length > 0) && (ledger.Result.Length < 2))
                    {
                        if (!_validLedgercode.ContainsKey(bookingrule.Ledger))
                            _validLedgercode.Add(bookingrule.Ledger, ledger.Result[0].Id);
                    }
                    else
                    {
                        response.Valid = false;
                        response.Errors.Add(bookingrule.Ledger + " Grootboek bestaat niet");
                    }
                }
                else
                {
                    response.Valid = false;
                    response.Errors.Add("Fout bij webservice opvragen klantcode bij grootboekcode " + ledger.ResponseBody);
                }
            }
            return response;
        }

        /// <summary>
        /// Loads the service's country list into _countryCodes once per instance.
        /// </summary>
        private async Task<Result> GetCountriesAsync()
        {
            Result response = new Result() { Valid = true };
            // A non-empty table counts as loaded. A failed request leaves the table empty, so the
            // next call tries again.
            if (_countryCodes.Count > 0)
                return response;
            Response<LandModel[]> countries = await _snelstartClient.Landen.GetAllAsync();
            if (countries.HttpStatusCode == HttpStatusCode.OK)
            {
                // When the service returns a country code twice, the first id is kept.
                foreach (LandModel landModel in countries.Result)
                    if (!_countryCodes.ContainsKey(landModel.Landcode))
                        _countryCodes.Add(landModel.Landcode, landModel.Id);
            }
            else
            {
                response.Valid = false;
                response.Errors.Add("Fout bij webservice opvragen landen " + countries.ResponseBody);
            }
            return response;
        }

        /// <summary>
        /// Resolves everything a booking refers to before anything is posted. Countries are loaded
        /// first and awaited because creating a missing relation in the customer check looks its
        /// country up in that table. The customer and ledger checks then run concurrently. Errors
        /// from both, and from a failed country request, are collected only when a check fails,
        /// so a passing check returns no messages.
        /// </summary>
        private async Task<Result> Check(Booking booking)
        {
            // Starts invalid and is set valid only when both checks pass.
            Result response = new Result() { Valid = false };
            // A failed country load does not by itself fail the check. It only matters if the
            // relation has to be created, and its errors are reported only when a check fails.
            Result countries = await GetCountriesAsync();
            Task<Result> customer = CheckCustomerCodeAsync(booking.Relation);
            Task<Result>ledger = GetLedgerCodeAsync(booking.BookingRules);
            var tasks = new Task<Result>[] { customer, ledger };
            // WhenAll waits for both tasks, so reading Result below does not block. An exception
            // in either task propagates from this await.
            await Task.WhenAll(tasks);
            if ((customer.Result.Valid) && (ledger.Result.Valid))
                response.Valid= true;
            else
            {
                response.Errors.AddRange(countries.Errors);
                foreach (var task in tasks)
                    response.Errors.AddRange(task.Result.Errors);
            }
            return response;
        }

    }
}
