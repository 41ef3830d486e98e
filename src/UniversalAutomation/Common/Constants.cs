namespace UniversalAutomation.Common
{
    public static class Constants
    {
        /// <summary>
        /// Name of the variable that holds the dashboard's endpoint service in its runspaces.
        /// </summary>
        public const string EndpointService = "EndpointService";
    }
}
