// Stand-in for the ARES register's REST API (ares.gov.cz/ekonomicke-subjekty-v-be/rest/, which can't be had
// here): on 127.0.0.1 it answers GET ekonomicke-subjekty/{ico} with the subject it was given for that id, in
// ARES's JSON shape (absent values left out), and 404 for an unknown id.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Servers;

public record AresSeat(string? NazevUlice, string NazevObce, int? CisloDomovni = null, int? CisloOrientacni = null,
    string? CisloOrientacniPismeno = null, int? Psc = null, string? NazevCastiObce = null, string? PscTxt = null, bool StandardizaceAdresy = false);

/// <summary>A subject; each of OtherSeats is one record of ARES's dalsiUdaje with that seat.</summary>
public record AresSubject(string Ico, string ObchodniJmeno, string? Dic = null, AresSeat? Sidlo = null, AresSeat[]? OtherSeats = null);

public sealed class AresServer : IAsyncDisposable
{
    private readonly WebApplication app;

    /// <summary>The API's base address, as InvoiceService.AresUrl takes it.</summary>
    public string Url => app.Urls.First() + "/ekonomicke-subjekty-v-be/rest/";

    private AresServer(WebApplication app) { this.app = app; }

    public static async Task<AresServer> StartAsync(params AresSubject[] subjects)
    {
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        return new AresServer(await LocalWebServer.StartAsync(app =>
            app.MapGet("/ekonomicke-subjekty-v-be/rest/ekonomicke-subjekty/{ico}", (string ico) =>
                subjects.FirstOrDefault(s => s.Ico == ico) is { } s
                    ? Results.Json(new { s.Ico, s.ObchodniJmeno, s.Dic, s.Sidlo, DalsiUdaje = s.OtherSeats?.Select(seat => new { Sidlo = new[] { new { Sidlo = seat } } }) }, json)
                    : Results.NotFound())));
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
