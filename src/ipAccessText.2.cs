namespace Misadex.IpAccess;

/// <summary>
/// A country, identified by its ISO 3166-1 alpha 2 code, together with its English name.
/// </summary>
public sealed record IpCountry(string Code, string Name);

/// <summary>
/// The countries a list is allowed to limit an address to, with their English names.
/// </summary>
/// <remarks>
/// The table is embedded rather than read from the MaxMind database, so that there is something
/// to check a code against on a machine that has no database at all.
/// </remarks>
public static class IpCountries
{
    /// <summary>
    /// Kept in order of English name, since All returns this array as it stands and promises that
    /// order. Each code must appear once: ToDictionary below throws at type initialisation on a
    /// duplicate.
    /// </summary>
    private static readonly IpCountry[] Data =
    {
        new("AF", "Afghanistan"), new("AX", "Åland Islands"), new("AL", "Albania"), new("DZ", "Algeria"),
        new("AS", "American Samoa"), new("AD", "Andorra"), new("AO", "Angola"), new("AI", "Anguilla"),
        new("AQ", "Antarctica"), new("AG", "Antigua and Barbuda"), new("AR", "Argentina"), new("AM", "Armenia"),
        new("AW", "Aruba"), new("AU", "Australia"), new("AT", "Austria"), new("AZ", "Azerbaijan"),
        new("BS", "Bahamas"), new("BH", "Bahrain"), new("BD", "Bangladesh"), new("BB", "Barbados"),
        new("BY", "Belarus"), new("BE", "Belgium"), new("BZ", "Belize"), new("BJ", "Benin"),
        new("BM", "Bermuda"), new("BT", "Bhutan"), new("BO", "Bolivia"), new("BQ", "Bonaire, Sint Eustatius and Saba"),
        new("BA", "Bosnia and Herzegovina"), new("BW", "Botswana"), new("BV", "Bouvet Island"), new("BR", "Brazil"),
        new("IO", "British Indian Ocean Territory"), new("VG", "British Virgin Islands"), new("BN", "Brunei"),
        new("BG", "Bulgaria"), new("BF", "Burkina Faso"), new("BI", "Burundi"), new("CV", "Cabo Verde"),
        new("KH", "Cambodia"), new("CM", "Cameroon"), new("CA", "Canada"), new("KY", "Cayman Islands"),
        new("CF", "Central African Republic"), new("TD", "Chad"), new("CL", "Chile"), new("CN", "China"),
        new("CX", "Christmas Island"), new("CC", "Cocos (Keeling) Islands"), new("CO", "Colombia"),
        new("KM", "Comoros"), new("CG", "Congo"), new("CD", "Congo (DRC)"), new("CK", "Cook Islands"),
        new("CR", "Costa Rica"), new("CI", "Côte d'Ivoire"), new("HR", "Croatia"), new("CU", "Cuba"),
        new("CW", "Curaçao"), new("CY", "Cyprus"), new("CZ", "Czechia"), new("DK", "Denmark"),
        new("DJ", "Djibouti"), new("DM", "Dominica"), new("DO", "Dominican Republic"), new("EC", "Ecuador"),
        new("EG", "Egypt"), new("SV", "El Salvador"), new("GQ", "Equatorial Guinea"), new("ER", "Eritrea"),
        new("EE", "Estonia"), new("SZ", "Eswatini"), new("ET", "Ethiopia"), new("FK", "Falkland Islands"),
        new("FO", "Faroe Islands"), new("FJ", "Fiji"), new("FI", "Finland"), new("FR", "France"),
        new("GF", "French Guiana"), new("PF", "French Polynesia"), new("TF", "French Southern Territories"),
        new("GA", "Gabon"), new("GM", "Gambia"), new("GE", "Georgia"), new("DE", "Germany"),
        new("GH", "Ghana"), new("GI", "Gibraltar"), new("GR", "Greece"), new("GL", "Greenland"),
        new("GD", "Grenada"), new("GP", "Guadeloupe"), new("GU", "Guam"), new("GT", "Guatemala"),
        new("GG", "Guernsey"), new("GN", "Guinea"), new("GW", "Guinea-Bissau"), new("GY", "Guyana"),
        new("HT", "Haiti"), new("HM", "Heard and McDonald Islands"), new("HN", "Honduras"),
        new("HK", "Hong Kong"), new("HU", "Hungary"), new("IS", "Iceland"), new("IN", "India"),
        new("ID", "Indonesia"), new("IR", "Iran"), new("IQ", "Iraq"), new("IE", "Ireland"),
        new("IM", "Isle of Man"), new("IL", "Israel"), new("IT", "Italy"), new("JM", "Jamaica"),
        new("JP", "Japan"), new("JE", "Jersey"), new("JO", "Jordan"), new("KZ", "Kazakhstan"),
        new("KE", "Kenya"), new("KI", "Kiribati"), new("XK", "Kosovo"), new("KW", "Kuwait"),
        new("KG", "Kyrgyzstan"), new("LA", "Laos"), new("LV", "Latvia"), new("LB", "Lebanon"),
        new("LS", "Lesotho"), new("LR", "Liberia"), new("LY", "Libya"), new("LI", "Liechtenstein"),
        new("LT", "Lithuania"), new("LU", "Luxembourg"), new("MO", "Macao"), new("MG", "Madagascar"),
        new("MW", "Malawi"), new("MY", "Malaysia"), new("MV", "Maldives"), new("ML", "Mali"),
        new("MT", "Malta"), new("MH", "Marshall Islands"), new("MQ", "Martinique"), new("MR", "Mauritania"),
        new("MU", "Mauritius"), new("YT", "Mayotte"), new("MX", "Mexico"), new("FM", "Micronesia"),
        new("MD", "Moldova"), new("MC", "Monaco"), new("MN", "Mongolia"), new("ME", "Montenegro"),
        new("MS", "Montserrat"), new("MA", "Morocco"), new("MZ", "Mozambique"), new("MM", "Myanmar"),
        new("NA", "Namibia"), new("NR", "Nauru"), new("NP", "Nepal"), new("NL", "Netherlands"),
        new("NC", "New Caledonia"), new("NZ", "New Zealand"), new("NI", "Nicaragua"), new("NE", "Niger"),
        new("NG", "Nigeria"), new("NU", "Niue"), new("NF", "Norfolk Island"), new("KP", "North Korea"),
        new("MK", "North Macedonia"), new("MP", "Northern Mariana Islands"), new("NO", "Norway"),
        new("OM", "Oman"), new("PK", "Pakistan"), new("PW", "Palau"), new("PS", "Palestine"),
        new("PA", "Panama"), new("PG", "Papua New Guinea"), new("PY", "Paraguay"), new("PE", "Peru"),
        new("PH", "Philippines"), new("PN", "Pitcairn Islands"), new("PL", "Poland"), new("PT", "Portugal"),
        new("PR", "Puerto Rico"), new("QA", "Qatar"), new("RE", "Réunion"), new("RO", "Romania"),
        new("RU", "Russia"), new("RW", "Rwanda"), new("BL", "Saint Barthélemy"),
        new("SH", "Saint Helena, Ascension, Tristan da Cunha"), new("KN", "Saint Kitts and Nevis"),
        new("LC", "Saint Lucia"), new("MF", "Saint Martin"), new("PM", "Saint Pierre and Miquelon"),
        new("VC", "Saint Vincent and Grenadines"), new("WS", "Samoa"), new("SM", "San Marino"),
        new("ST", "São Tomé and Príncipe"), new("SA", "Saudi Arabia"), new("SN", "Senegal"),
        new("RS", "Serbia"), new("SC", "Seychelles"), new("SL", "Sierra Leone"), new("SG", "Singapore"),
        new("SX", "Sint Maarten"), new("SK", "Slovakia"), new("SI", "Slovenia"), new("SB", "Solomon Islands"),
        new("SO", "Somalia"), new("ZA", "South Africa"), new("GS", "South Georgia and South Sandwich Islands"),
        new("KR", "South Korea"), new("SS", "South Sudan"), new("ES", "Spain"), new("LK", "Sri Lanka"),
        new("SD", "Sudan"), new("SR", "Suriname"), new("SJ", "Svalbard and Jan Mayen"), new("SE", "Sweden"),
        new("CH", "Switzerland"), new("SY", "Syria"), new("TW", "Taiwan"), new("TJ", "Tajikistan"),
        new("TZ", "Tanzania"), new("TH", "Thailand"), new("TL", "Timor-Leste"), new("TG", "Togo"),
        new("TK", "Tokelau"), new("TO", "Tonga"), new("TT", "Trinidad and Tobago"), new("TN", "Tunisia"),
        new("TR", "Türkiye"), new("TM", "Turkmenistan"), new("TC", "Turks and Caicos Islands"), new("TV", "Tuvalu"),
        new("VI", "U.S. Virgin Islands"), new("UG", "Uganda"), new("UA", "Ukraine"),
        new("AE", "United Arab Emirates"), new("GB", "United Kingdom"), new("US", "United States"),
        new("UM", "United States Minor Outlying Islands"), new("UY", "Uruguay"), new("UZ", "Uzbekistan"),
        new("VU", "Vanuatu"), new("VA", "Vatican City"), new("VE", "Venezuela"), new("VN", "Vietnam"),
        new("WF", "Wallis and Futuna"), new("EH", "Western Sahara"), new("YE", "Yemen"), new("ZM", "Zambia"),
        new("ZW", "Zimbabwe")
    };

    /// <summary>
    /// Codes somebody types when they mean another: UK for the United Kingdom's GB,
    /// EL for Greece's GR.
    /// </summary>
    private static readonly Dictionary<string, string> Mistakes =
        new(StringComparer.OrdinalIgnoreCase) { ["UK"] = "GB", ["EL"] = "GR" };

    /// <summary>
    /// Case-insensitive so that "dk", "Dk" and "DK" all find Denmark.
    /// </summary>
    private static readonly Dictionary<string, IpCountry> ByCode =
        Data.ToDictionary(c => c.Code, c => c, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every country in the table, in order of name.</summary>
    public static IReadOnlyList<IpCountry> All { get; } = Array.AsReadOnly(Data);

    /// <summary>Whether a code names a country in the table. The comparison is case-insensitive.</summary>
    public static bool IsKnown(string code) => Find(code) is not null;

    /// <summary>
    /// The English name of the country a code names, or null when the code is not a country.
    /// </summary>
    /// <remarks>
    /// Case-insensitive, since a post, a form field and a configuration file all arrive in different
    /// cases.
    /// </remarks>
    public static string? NameOf(string? code) => Find(code)?.Name;

    /// <summary>The country a code names, or null when the code is not a country.</summary>
    public static IpCountry? Find(string? code)
    {
        // Trimmed before lookup so a code copied with surrounding spaces is still found; null and
        // unknown codes both give null.
        if (code is null || !ByCode.TryGetValue(code.Trim(), out var country))
        {
            return null;
        }

        return country;
    }

    /// <summary>
    /// The country a recognisable mistake names, or null when there is none.
    /// </summary>
    public static IpCountry? SuggestionFor(string? code)
    {
        if (code is null || !Mistakes.TryGetValue(code.Trim(), out var right))
        {
            return null;
        }

        // Indexed directly because every target in Mistakes is a code in the table; a target added
        // there without a matching entry in Data would throw here.
        return ByCode[right];
    }
}
