/*
 * Central list of event-name strings, grouped by prefix into API failures, Android notification
 * failures, BLE problems and user actions. Each property is expression-bodied and returns its
 * literal on every read, so editing a text changes the name every caller receives.
 */
namespace PelsaRix
{
    public static class TrackingEvents
    {
        /// <summary>
        /// The API group covers each HTTP verb's failure plus a failed firmware image fetch.
        /// </summary>
        public static string APIFailedToDeleteData => "API: Failed to DELETE";
        public static string APIFailedToFetchData => "API: Failed to GET";
        public static string APIFailedToFetchFirmwareImage => "API: Failed to fetch firmware image";
        public static string APIFailedToPostData => "API: Failed to POST";
        public static string APIFailedToPutData => "API: Failed to PUT";

        public static string AndroidNotificationException => "Android Notification: Failed while attempting to show background notification";
        public static string AndroidNotificationIntegrationFailure => "Android Noficiation: Failed to show notification in Notification Integration";
        public static string AndroidNotificationServiceSetupFailure => "Android Notification: Failed while setting up background notification service";

        public static string BLEFailedToStartScanning => "BLE: Failed to start scanning";
        public static string BLESyncStalled => "BLE: Stalled while reading events from a raptor";

        public static string UserTappedEquipmentDetailsInScheduleEditor => "User: Tapped equipment details from within the schedule editor";
    }
}
