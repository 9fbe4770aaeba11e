namespace Torvarix.Crm.BingMapsInterface.PlugIn
{
    /// <summary>
    /// One answer row of the map requests, written as JSON into donau_value_str.
    /// </summary>
    public class Response
    {
        public bool fullversion;
        public bool error;
        public bool noresults;
        public string message;
        public string type;
        public string identifier;
        public string id;
        public string name;
        public string street;
        public string address;
        public string city;
        public string postalcode;
        public string country;
        public string latitude;
        public string longitude;
        public string range;
        public string viewid;
    }
}
