/*
 * Validates add-to-cart requests: the product id must be above zero, the quantity must be from 1
 * to 999, and a non-empty intent key can be at most 64 characters.
 */
using FluentValidation;
using ObsaDex.Application.Contracts.Cart;

namespace ObsaDex.Infrastructure.Validation;

public sealed class AddToCartRequestValidator : AbstractValidator<AddToCartRequest>
{
    public AddToCartRequestValidator()
    {
        RuleFor(x => x.ProductId).GreaterThan(0);
        RuleFor(x => x.Quantity).GreaterThan(0).LessThanOrEqualTo(999);
        RuleFor(x => x.IntentKey)
            .MaximumLength(64)
            .When(x => !string.IsNullOrEmpty(x.IntentKey));
    }
}
