/*
 * Builds the device registration payload from client information read at construction. With opt-in
 * serialization, only the properties marked with JsonProperty are written, under their snake_case
 * keys. Domain is always "Device".
 */
using SolraBex.Configuration;
using Newtonsoft.Json;
using Platform.Diagnostics;

namespace SolraBex.DataObjects
{
    /// <summary>
    /// Data for registering a device.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RegistrationData
    {
        /// <summary>
        /// Each client value is checked with Require.IsNotNull under the property's name, except
        /// the serial number, which is checked under "DeviceSerial".
        /// </summary>
        public RegistrationData()
        {
            Domain = "Device";
            AppName = Require.IsNotNull(ClientInfo.AgentName.Value, nameof(AppName));
            AppVersion = Require.IsNotNull(ClientInfo.Version.Value, nameof(AppVersion));
            DeviceModel = Require.IsNotNull(ClientInfo.OSModel.Value, nameof(DeviceModel));
            DeviceType = Require.IsNotNull(ClientInfo.DeviceType.Value, nameof(DeviceType));
            DeviceSerialNumber = Require.IsNotNull(ClientInfo.SerialNumber.Value, "DeviceSerial");
            OSVersion = Require.IsNotNull(ClientInfo.OSVersion.Value, nameof(OSVersion));
        }

        [JsonProperty(PropertyName = "app_name")]
        public string AppName { get; private set; }

        /// <summary>
        /// Unlike the other properties, the version can be replaced after construction, since its
        /// setter is public.
        /// </summary>
        [JsonProperty(PropertyName = "app_version")]
        public string AppVersion { get; set; }

        [JsonProperty(PropertyName = "device_model")]
        public string DeviceModel { get; private set; }

        [JsonProperty(PropertyName = "device_name")]
        public string DeviceName { get; private set; }

        [JsonProperty(PropertyName = "device_serial")]
        public string DeviceSerialNumber { get; private set; }

        [JsonProperty(PropertyName = "device_type")]
        public string DeviceType { get; private set; }

        [JsonProperty(PropertyName = "domain")]
        public string Domain { get; private set; }

        [JsonProperty(PropertyName = "os_version")]
        public string OSVersion { get; private set; }
    }
}
