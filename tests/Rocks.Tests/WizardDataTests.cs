using Rocks.Entities;
using Xunit;

namespace Rocks.Tests;

public class WizardDataTests
{
    /// <summary>
    /// The wizard shows the SIN list (Wiz02 AppartenenzaSinCodiceSinVisibile) only for the AppartenenzaSIN values flagged IsCodiceSin.
    /// </summary>
    [Fact]
    public async Task AppartenenzaSin_OnlyTheYesValueAsksForTheSin()
    {
        using var db = await TestDb.CreateAsync();

        var valori = await BL.Campo.GetFattori(CampoTypes.AppartenenzaSIN);

        // Exactly one value is flagged, and its description is "Sì".
        Assert.Equal(new[] { "Sì" }, valori.Where(r => r.IsCodiceSin).Select(r => r.Descrizione));
        Assert.Contains(valori, r => !r.IsCodiceSin);
    }
}
