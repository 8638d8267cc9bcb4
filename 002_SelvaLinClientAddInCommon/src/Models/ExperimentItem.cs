/*
 * Builds an experiment id string from variant allocations and falls back to "default" when there
 * is nothing usable.
 */
using System.Collections.Generic;
using System.Linq;
using SelvaLin.Client.AddIn.Common.Models.Responses;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ExperimentItem
    {
        public const string DefaultId = "default";
        private string id;

        public ExperimentItem()
        {
            this.id = DefaultId;
        }

        public ExperimentItem(IEnumerable<ExperimentVariant> variants)
        {
            if (variants != null && variants.Any())
            {
                // Variants with a blank AllocationId are dropped, and the rest are joined as
                // Name:AllocationId with semicolons. For example, (a,1),(b,""),(c,3) gives
                // "a:1;c:3".
                this.id = string.Join(";", variants.Where(v => !string.IsNullOrWhiteSpace(v.AllocationId)).Select(v => $"{v.Name}:{v.AllocationId}"));
            }

            // This covers null or empty input, and also the case where every variant was dropped,
            // because Join then returns an empty string.
            if (string.IsNullOrWhiteSpace(this.id))
            {
                this.id = DefaultId;
            }
        }

        public string Id
        {
            get => this.id;
            set => this.id = value;
        }
    }
}
