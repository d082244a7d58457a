/*
 * Gallery image of a product; a row with IsMain true becomes the product's cover.
 */
namespace ObsaDex.Domain;

public class ProductImage
{
    public int Id { get; set; }
    public int? ProductId { get; set; }
    public bool? IsMain { get; set; }
    public string? ImageUrl { get; set; }
}
