/*
 * Counters for one intent key and product pair; the context's unique index allows at most one row
 * per pair.
 */
namespace ObsaDex.Domain;

public class ChatIntentProductMetric
{
    public int Id { get; set; }
    public string IntentKey { get; set; } = "";
    public int ProductId { get; set; }
    public int CartAddCount { get; set; }
    public int PurchaseCount { get; set; }
}
