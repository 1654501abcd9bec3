namespace PelsaRix
{
    /// <summary>
    /// A user's membership of an organization (server resource "organization_memberships").
    /// Memberships are not stored locally: the sync engines read their fields straight from the
    /// JSON, and an organization row keeps only its MembershipId.
    /// </summary>
    public class Membership
    {
    }
}
