/*
 * Add-to-cart input; IntentKey ties the add to a chat intent for the metrics.
 */
namespace ObsaDex.Application.Contracts.Cart;

public class AddToCartRequest
{
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public string? IntentKey { get; set; }
}
