namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// A named cloud endpoint, stored as "Name=Endpoint".
    /// </summary>
    public class PublicApi
    {
        public string Name { get; set; }
        public string Endpoint { get; set; }
    }
}
