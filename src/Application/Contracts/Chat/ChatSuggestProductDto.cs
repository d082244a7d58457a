/*
 * Product data returned by the suggestion service, one object per suggestion.
 */
namespace ObsaDex.Application.Contracts.Chat;

public class ChatSuggestProductDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public string? ImageUrl { get; set; }
}
