// Stand-in for SnelStart's B2B API client, which no registry here serves. There is no HTTP: the
// client works on one administration held in memory (Administratie), which a test or the example
// fills. Operations answer as the API does: a Response with 200 or 201 and the result, or 400 or
// 404 with a message in ResponseBody.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SnelStart.B2B.V2.Client.Operations;

namespace SnelStart.B2B.V2.Client
{
    /// <summary>
    /// The answer of one API call.
    /// </summary>
    public class Response<T>
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public string ResponseBody { get; set; }
        public T Result { get; set; }

        internal static Task<Response<T>> Ok(T result, HttpStatusCode status = HttpStatusCode.OK)
            => Task.FromResult(new Response<T> { HttpStatusCode = status, Result = result });

        internal static Task<Response<T>> Fault(HttpStatusCode status, string message)
            => Task.FromResult(new Response<T> { HttpStatusCode = status, ResponseBody = message });
    }

    /// <summary>
    /// The administration the client works on: what it holds and what was booked.
    /// </summary>
    public static class Administratie
    {
        public static List<LandModel> Landen { get; } = new List<LandModel>();
        public static List<GrootboekModel> Grootboeken { get; } = new List<GrootboekModel>();
        public static List<RelatieModel> Relaties { get; } = new List<RelatieModel>();
        public static List<VerkoopBoekingModel> Verkoopboekingen { get; } = new List<VerkoopBoekingModel>();
        public static List<InkoopboekingModel> Inkoopboekingen { get; } = new List<InkoopboekingModel>();
        public static List<VerkoopBoekingBijlageContentModel> VerkoopboekingBijlages { get; } = new List<VerkoopBoekingBijlageContentModel>();
        public static List<InkoopBoekingBijlageContentModel> InkoopboekingBijlages { get; } = new List<InkoopBoekingBijlageContentModel>();

        public static void Clear()
        {
            Landen.Clear();
            Grootboeken.Clear();
            Relaties.Clear();
            Verkoopboekingen.Clear();
            Inkoopboekingen.Clear();
            VerkoopboekingBijlages.Clear();
            InkoopboekingBijlages.Clear();
        }

        /// <summary>
        /// The message for a booking whose relation or ledgers the administration does not hold,
        /// or null when all are held.
        /// </summary>
        internal static string Unknown(Guid relatie, IEnumerable<Guid> grootboeken)
        {
            if (!Relaties.Any(r => r.Id == relatie))
                return "Relatie " + relatie + " bestaat niet";
            foreach (Guid grootboek in grootboeken)
                if (!Grootboeken.Any(g => g.Id == grootboek))
                    return "Grootboek " + grootboek + " bestaat niet";
            return null;
        }
    }

    /// <summary>
    /// The subscription key and the koppelsleutel of one administration.
    /// </summary>
    public class Config
    {
        public Config(string subscriptionKey, string koppelSleutel)
        {
            SubscriptionKey = subscriptionKey;
            KoppelSleutel = koppelSleutel;
        }

        public string SubscriptionKey { get; }
        public string KoppelSleutel { get; }
    }

    public class B2BClient
    {
        private readonly Config config;

        public B2BClient(Config config)
        {
            this.config = config;
        }

        /// <summary>
        /// Every operation object reads and writes the static Administratie lists, so all B2BClient
        /// instances share one in-memory administration, and no HTTP request is made as the real
        /// client makes.
        /// </summary>
        public IRelatiesOperations Relaties { get; } = new RelatiesOperations();
        public IGrootboekenOperations Grootboeken { get; } = new GrootboekenOperations();
        public ILandenOperations Landen { get; } = new LandenOperations();
        public IVerkoopboekingenOperations Verkoopboekingen { get; } = new VerkoopboekingenOperations();
        public IInkoopboekingenOperations Inkoopboekingen { get; } = new InkoopboekingenOperations();
        public IVerkoopboekingBijlagesOperations VerkoopboekingBijlages { get; } = new VerkoopboekingBijlagesOperations();
        public IInkoopBoekingBijlagesOperations InkoopboekingBijlages { get; } = new InkoopBoekingBijlagesOperations();

        /// <summary>
        /// Signs in with the koppelsleutel, which is the base64 of "user:password"; any other
        /// key is refused with an exception.
        /// </summary>
        public Task AuthorizeAsync()
        {
            // The key is only checked locally and the subscription key is never used, whereas the
            // real client exchanges the koppelsleutel for an access token over HTTP.
            string decoded;
            try { decoded = Encoding.UTF8.GetString(Convert.FromBase64String(config.KoppelSleutel ?? string.Empty)); }
            catch (FormatException) { decoded = string.Empty; }
            int colon = decoded.IndexOf(':');
            if (colon <= 0 || colon == decoded.Length - 1)
                throw new InvalidOperationException("Ongeldige koppelsleutel");
            return Task.CompletedTask;
        }
    }
}

namespace SnelStart.B2B.V2.Client.Operations
{
    public interface IRelatiesOperations
    {
        Task<Response<RelatieModel[]>> GetAsync(string query);
        Task<Response<RelatieModel>> CreateAsync(RelatieModel relatie);
    }

    public interface IGrootboekenOperations
    {
        Task<Response<GrootboekModel[]>> GetAsync(string query);
    }

    public interface ILandenOperations
    {
        Task<Response<LandModel[]>> GetAllAsync();
    }

    public interface IVerkoopboekingenOperations
    {
        Task<Response<VerkoopBoekingModel>> CreateAsync(VerkoopBoekingModel boeking);
    }

    public interface IInkoopboekingenOperations
    {
        Task<Response<InkoopboekingModel>> CreateAsync(InkoopboekingModel boeking);
    }

    public interface IVerkoopboekingBijlagesOperations
    {
        Task<Response<VerkoopBoekingBijlageContentModel>> CreateAsync(VerkoopBoekingBijlageContentModel bijlage);
    }

    public interface IInkoopBoekingBijlagesOperations
    {
        Task<Response<InkoopBoekingBijlageContentModel>> CreateAsync(InkoopBoekingBijlageContentModel bijlage);
    }

    /// <summary>
    /// Reads the "$filter=Field eq value" terms of an OData query.
    /// </summary>
    internal static class ODataFilter
    {
        public static string Value(string query, string field)
        {
            Match match = Regex.Match(query ?? string.Empty, @"\b" + field + @" eq '?([^' )]*)");
            return match.Success ? match.Groups[1].Value : null;
        }
    }

    internal class RelatiesOperations : IRelatiesOperations
    {
        public Task<Response<RelatieModel[]>> GetAsync(string query)
        {
            // Only the Relatiesoort and Relatiecode terms are read and the rest of the query is
            // ignored, whereas the real API applies the whole OData query on the server.
            string soort = Regex.Match(query ?? string.Empty, @"Relatiesoort/any\(\w+:\w+ eq '([^']*)'\)").Groups[1].Value;
            string code = ODataFilter.Value(query, "Relatiecode");
            if (code != null && !int.TryParse(code, out _))
                return Response<RelatieModel[]>.Fault(HttpStatusCode.BadRequest, "Ongeldig filter: " + query);
            RelatieModel[] matches = Administratie.Relaties
                .Where(r => soort == string.Empty || r.RelatieSoort.Contains(soort))
                .Where(r => code == null || r.Relatiecode.ToString() == code)
                .ToArray();
            return Response<RelatieModel[]>.Ok(matches);
        }

        public Task<Response<RelatieModel>> CreateAsync(RelatieModel relatie)
        {
            if (relatie.VestigingsAdres?.Land != null && !Administratie.Landen.Any(l => l.Id == relatie.VestigingsAdres.Land.Id))
                return Response<RelatieModel>.Fault(HttpStatusCode.BadRequest, "Land bestaat niet");
            // The id is set on the caller's own object, and that same instance comes back as
            // Result, as in each CreateAsync here; the real client returns a new object read from
            // the response body.
            relatie.Id = Guid.NewGuid();
            Administratie.Relaties.Add(relatie);
            return Response<RelatieModel>.Ok(relatie, HttpStatusCode.Created);
        }
    }

    internal class GrootboekenOperations : IGrootboekenOperations
    {
        public Task<Response<GrootboekModel[]>> GetAsync(string query)
        {
            string nummer = ODataFilter.Value(query, "Nummer");
            if (nummer != null && !int.TryParse(nummer, out _))
                return Response<GrootboekModel[]>.Fault(HttpStatusCode.BadRequest, "Ongeldig filter: " + query);
            return Response<GrootboekModel[]>.Ok(Administratie.Grootboeken.Where(g => nummer == null || g.Nummer.ToString() == nummer).ToArray());
        }
    }

    internal class LandenOperations : ILandenOperations
    {
        public Task<Response<LandModel[]>> GetAllAsync() => Response<LandModel[]>.Ok(Administratie.Landen.ToArray());
    }

    internal class VerkoopboekingenOperations : IVerkoopboekingenOperations
    {
        public Task<Response<VerkoopBoekingModel>> CreateAsync(VerkoopBoekingModel boeking)
        {
            string unknown = Administratie.Unknown(boeking.Klant.Id, boeking.Boekingsregels.Select(r => r.Grootboek.Id));
            if (unknown != null)
                return Response<VerkoopBoekingModel>.Fault(HttpStatusCode.BadRequest, unknown);
            boeking.Id = Guid.NewGuid();
            Administratie.Verkoopboekingen.Add(boeking);
            return Response<VerkoopBoekingModel>.Ok(boeking, HttpStatusCode.Created);
        }
    }

    internal class InkoopboekingenOperations : IInkoopboekingenOperations
    {
        public Task<Response<InkoopboekingModel>> CreateAsync(InkoopboekingModel boeking)
        {
            string unknown = Administratie.Unknown(boeking.Leverancier.Id, boeking.Boekingsregels.Select(r => r.Grootboek.Id));
            if (unknown != null)
                return Response<InkoopboekingModel>.Fault(HttpStatusCode.BadRequest, unknown);
            boeking.Id = Guid.NewGuid();
            Administratie.Inkoopboekingen.Add(boeking);
            return Response<InkoopboekingModel>.Ok(boeking, HttpStatusCode.Created);
        }
    }

    internal class VerkoopboekingBijlagesOperations : IVerkoopboekingBijlagesOperations
    {
        public Task<Response<VerkoopBoekingBijlageContentModel>> CreateAsync(VerkoopBoekingBijlageContentModel bijlage)
        {
            if (!Administratie.Verkoopboekingen.Any(b => b.Id == bijlage.ParentIdentifier))
                return Response<VerkoopBoekingBijlageContentModel>.Fault(HttpStatusCode.NotFound, "Verkoopboeking " + bijlage.ParentIdentifier + " bestaat niet");
            bijlage.Id = Guid.NewGuid();
            Administratie.VerkoopboekingBijlages.Add(bijlage);
            return Response<VerkoopBoekingBijlageContentModel>.Ok(bijlage, HttpStatusCode.Created);
        }
    }

    internal class InkoopBoekingBijlagesOperations : IInkoopBoekingBijlagesOperations
    {
        public Task<Response<InkoopBoekingBijlageContentModel>> CreateAsync(InkoopBoekingBijlageContentModel bijlage)
        {
            if (!Administratie.Inkoopboekingen.Any(b => b.Id == bijlage.ParentIdentifier))
                return Response<InkoopBoekingBijlageContentModel>.Fault(HttpStatusCode.NotFound, "Inkoopboeking " + bijlage.ParentIdentifier + " bestaat niet");
            bijlage.Id = Guid.NewGuid();
            Administratie.InkoopboekingBijlages.Add(bijlage);
            return Response<InkoopBoekingBijlageContentModel>.Ok(bijlage, HttpStatusCode.Created);
        }
    }
}
