/*
 * Builds a fixed, read-only list of use cases from built-in hearing-profile strings, once, in the
 * static constructor.
 */
using ElteRen.Models.UseCaseModels;
using static ElraBex.Helper.FeatureToggles;

namespace ElteRen.Models.Fakes;

public static class FakePsapUseCases
{
    public static IReadOnlyList<UseCase> UseCases { get; }
    /// <summary>
    /// Each entry holds seven comma-separated values; its position decides the number handed to
    /// UseCase.FromHearingProfile.
    /// </summary>
    private static string[] HEARING_PROFILES = [ 
        "8,8,8,8,8,8,8",
        "8,9,11,19,24,26,25",
        "20,20,17,17,17,24,26",
        "12,13,14,20,25,38,53",
        "12,13,18,36,42,37,31",
        "25,28,29,32,35,43,52",
        "14,15,18,29,44,64,75",
        "13,17,29,51,56,57,60",
        "39,45,48,52,56,63,69",
        "17,22,40,63,75,84,87",
        "62,68,72,81,84,88,91",
        "999,999,999,999,999,999,999",
    ];

    static FakePsapUseCases()
    {
        var useCases = new List<UseCase>();
        for (int i = 0, length = HEARING_PROFILES.Length; i < length; i++)
        {
            // Numbers are 1-based: the first profile becomes 1, the twelfth 12.
            useCases.Add(UseCase.FromHearingProfile(i + 1, HEARING_PROFILES[i]));
        }

        UseCases = useCases.AsReadOnly();
    }
}
