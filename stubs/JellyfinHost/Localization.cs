// Stands in for the server's localization manager (ILocalizationManager): the culture list is
// built from .NET's neutral cultures, named by their English names as the server names them.
using System.Globalization;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;

namespace JellyfinHost;

public sealed class Localization : ILocalizationManager
{
    public IEnumerable<CultureDto> GetCultures() => CultureInfo.GetCultures(CultureTypes.NeutralCultures)
        .Where(c => c.TwoLetterISOLanguageName.Length == 2 && c.ThreeLetterISOLanguageName.Length == 3)
        .DistinctBy(c => c.TwoLetterISOLanguageName)
        .Select(c => new CultureDto(c.EnglishName, c.EnglishName, c.TwoLetterISOLanguageName, [c.ThreeLetterISOLanguageName]));

    /// <summary>
    /// These members throw NotImplementedException here, while the server's localization manager
    /// answers them; only GetCultures can be called in this host.
    /// </summary>
    public IReadOnlyList<CountryInfo> GetCountries() => throw new NotImplementedException();
    public IReadOnlyList<ParentalRating> GetParentalRatings() => throw new NotImplementedException();
    public ParentalRatingScore? GetRatingScore(string rating, string? countryCode = null) => throw new NotImplementedException();
    public string GetLocalizedString(string phrase, string culture) => throw new NotImplementedException();
    public string GetLocalizedString(string phrase) => throw new NotImplementedException();
    public IEnumerable<LocalizationOption> GetLocalizationOptions() => throw new NotImplementedException();
    public CultureDto? FindLanguageInfo(string language) => throw new NotImplementedException();
    public bool TryGetISO6392TFromB(string isoB, out string isoT) => throw new NotImplementedException();
}
