/*
 * Read-only view over an OfficeContext that exposes its campaign source.
 */
using System;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class OfficeContextReader : IOfficeContextReader
    {
        private readonly OfficeContext officeContext;

        public OfficeContextReader(OfficeContext officeContext)
        {
            // A null context throws at construction, so later reads need no null check.
            this.officeContext = officeContext ?? throw new ArgumentNullException(nameof(officeContext));
        }

        public string CampaignSource
        {
            get
            {
                // A null campaign source reads as an empty string.
                return officeContext.CampaignSource ?? string.Empty;
            }
        }
    }
}
