/*
 * Turns a message into its intent key and a ranked product list; the tests pin how take is
 * bounded.
 */
namespace ObsaDex.Application.Contracts.Chat;

public interface IChatProductSuggestService
{
    Task<(string IntentKey, List<ChatSuggestProductDto> Products)> GetSuggestionsAsync(
        string userMessage,
        int take = 8,
        CancellationToken cancellationToken = default);
}
