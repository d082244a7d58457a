/*
 * Catalog product. When IsActive is false it is left out of suggestions, and DisplayOrder orders
 * the no-match fallback.
 */
namespace ObsaDex.Domain;

public class Product
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public decimal Price { get; set; }
    public string? ImageUrl { get; set; }
    public bool? IsActive { get; set; }
    public int DisplayOrder { get; set; }
}
