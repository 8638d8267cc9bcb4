/*
 * Pairs a user experiment with a device experiment; both start out with the default id.
 */
using System;
using SelvaLin.Client.AddIn.Common.Models.Responses;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ExperimentEntity : ICloneable
    {
        public ExperimentItem UserExperiment { get; set; } = new ExperimentItem();

        public ExperimentItem DeviceExperiment { get; set; } = new ExperimentItem();

        /// <summary>
        /// Only the Id strings are copied, into fresh items. If a source item is null, the matching
        /// item in the clone keeps the default id rather than becoming null.
        /// </summary>
        public object Clone()
        {
            ExperimentEntity clone = new ExperimentEntity();
            if (DeviceExperiment != null)
                clone.DeviceExperiment.Id = DeviceExperiment.Id;
            if (UserExperiment != null)
                clone.UserExperiment.Id = UserExperiment.Id;
            return clone;
        }
    }
}
