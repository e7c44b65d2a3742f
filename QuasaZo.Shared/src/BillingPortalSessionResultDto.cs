/*
 * Result of opening a billing portal session, holding only the portal URL.
 */
namespace QuasaZo.Shared;

public sealed class BillingPortalSessionResultDto
{
    public string PortalUrl { get; set; } = string.Empty;
}
