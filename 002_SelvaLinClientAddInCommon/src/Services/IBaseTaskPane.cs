/*
 * Task pane handle with a close event carrying an int, and a focus call.
 */
using System;

namespace SelvaLin.Client.AddIn.Common.Services;

public interface IBaseTaskPane
{
    event EventHandler<int> BeforeClose;

    bool Focus();
}
