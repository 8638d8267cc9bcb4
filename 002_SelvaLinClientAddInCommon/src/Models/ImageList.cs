/*
 * A list of images that disposes all of them in one call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ImageList : List<Image>, IDisposable
    {
        public void Dispose()
        {
            foreach (var item in this)
            {
                try
                {
                    // An exception from one image, including a null entry, is swallowed so the
                    // remaining images still get disposed; the items stay in the list.
                    item.Dispose();
                }
                catch
                { }
            }
        }
    }
}
