namespace PelsaRix
{
    /// <summary>
    /// Test double that only records the org id passed to Setup.
    /// </summary>
    public class TestOrganizationApi : TestApi, IOrganizationApi
    {
        public string Id { get; private set; }

        public void Setup(string orgId)
        {
            Id = orgId;
        }
    }
}
