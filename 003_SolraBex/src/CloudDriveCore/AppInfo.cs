/*
 * Supplies fixed application and user-agent names plus version and device identifiers taken from
 * ClientInfo; MapContainer registers it as the single IAppInfo instance.
 */
using System;

using SolraBex.Configuration;

using Amazon.Auth.Map;

namespace CloudDriveCore {
    public class AppInfo : IAppInfo
    {
        public AppInfo ()
        {
        }

        public string Name {
            get {
                return "Amazon-CloudDrive";
            }
        }

        public string HttpUserAgentName {
            get {
                return "CloudDriveMac";
            }
        }

        public string Version{ 
            get {
                // These three values are read from ClientInfo on every property access, not stored
                // here.
                return ClientInfo.Version.Value;
            }
        }

        public string DeviceTypeId {
            get {
                return ClientInfo.DeviceType.Value;
            }
        }

        public string DeviceSerialId {
            get {
                return ClientInfo.SerialNumber.Value;
            }
        }
    }
}
