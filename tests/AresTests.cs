/*
 * Checks InvoiceService's ARES lookup against the AresServer stub, which the static
 * InvoiceService.AresUrl points at. The tests cover how the street, city and post code are built
 * from a seat, how a found subject is written onto a stored Address, and that an unknown id gives
 * null.
 */
using Elvavex.Contents;
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Services;
using Stubs.Servers;

namespace Elvavex.ProjectsLib.Tests;

public class AresTests
{
    [Fact]
    public async Task Ares_lookup_builds_the_address_from_the_seat_and_update_stores_it()
    {
        await using var host = await TestHost.StartAsync();
        await using var ares = await AresServer.StartAsync(new AresSubject("12345678", "Firma s.r.o.", "CZ12345678",
            new AresSeat("Ulice", "Praha", 12, 3, "a", 11000)));
        InvoiceService.AresUrl = ares.Url;
        var service = host.Get<InvoiceService>();

        // Spaces around the id are accepted. The seat (Ulice, 12, 3, a) becomes "Ulice 12/3a", and
        // post code 11000 becomes the text "11000".
        var found = await service.GetAresAddress(" 12345678 ");
        Assert.Equal(("Firma s.r.o.", "12345678", "CZ12345678", "Ulice 12/3a", "Praha", "11000"),
            (found.Company, found.CompanyId, found.CompanyVatNumber, found.Street, found.City, found.PostNumber));

        var address = new Address { CompanyId = "12345678" };
        using var ctx = RepositoryDbContext.Create("projects");
        ctx.Save(address);
        service.UpdateAddressFromAres(address, found);
        // Clearing the tracker makes Find read the database, so the assertions see what was
        // stored: the company name went into Name, and Company stayed null.
        ctx.ChangeTracker.Clear();
        var stored = ctx.Set<Address>().Find(address.UUID)!;
        Assert.Equal(("Firma s.r.o.", null, "CZ12345678", "Ulice 12/3a", "Praha", "11000"),
            (stored.Name, stored.Company, stored.CompanyVatNumber, stored.Street, stored.City, stored.PostNumber));
    }

    [Fact]
    public async Task Ares_lookup_takes_the_standardized_other_seat_without_a_main_seat_and_gives_null_for_an_unknown_id()
    {
        await using var host = await TestHost.StartAsync();
        await using var ares = await AresServer.StartAsync(new AresSubject("87654321", "Druhá a.s.", OtherSeats: new[] {
            new AresSeat("Stará", "Brno", 1), new AresSeat(null, "Ostrava", 7, Psc: 70200, NazevCastiObce: "Poruba", StandardizaceAdresy: true) }));
        InvoiceService.AresUrl = ares.Url;
        var service = host.Get<InvoiceService>();

        // With no main seat the standardized seat wins. It has no street, so the part of town and
        // the number give "Poruba 7".
        var found = await service.GetAresAddress("87654321");
        Assert.Equal(("Poruba 7", "Ostrava", "70200", null), (found.Street, found.City, found.PostNumber, found.CompanyVatNumber));
        Assert.Null(await service.GetAresAddress("11111111"));
    }
}
