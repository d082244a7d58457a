/*
 * One seeded address. The seeder maps full_display, searchable_text, the old province, district
 * and ward, and the new province and district onto these columns.
 */
namespace ObsaDex.Domain;

public class VietnamAddress
{
    public int Id { get; set; }
    public string FullDisplay { get; set; } = "";
    public string? SearchableText { get; set; }
    public string? OldProvince { get; set; }
    public string? OldDistrict { get; set; }
    public string? OldWard { get; set; }
    public string? NewProvince { get; set; }
    public string? NewDistrict { get; set; }
}
