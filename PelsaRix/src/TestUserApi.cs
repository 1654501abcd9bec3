namespace PelsaRix
{
    /// <summary>
    /// Test double that only records the token passed to Setup as Id.
    /// </summary>
    public class TestUserApi : TestApi, IUserApi
    {
        public string Id { get; private set; }

        public void Setup(string userToken)
        {
            Id = userToken;
        }
    }
}
