/*
 * Exposes events raised before the device and user experiment ids are accessed, read-only token
 * data, and write-only setters for both experiment ids.
 */
using System;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public interface IExperimentContextWriter
    {
        event EventHandler BeforeDeviceExperimentIdAccess;

        event EventHandler BeforeUserExperimentIdAccess;

        string AccessToken { get; }

        DateTimeOffset RefreshTokenExpiresOn { get; }

        string DeviceExperimentId { set; }

        string UserExperimentId { set; }
    }
}
