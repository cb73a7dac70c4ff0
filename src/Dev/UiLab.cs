using System;
using System.Collections;

namespace BiomePicker.Dev;

/// <summary>
/// The "ui" lab: checks of the plug-in's own loading bar and fade curtain at the airport.
/// Declared for AutoTestDriver; not written yet.
/// </summary>
internal static class UiLab
{
    public static IEnumerator Run(AutoTestDriver t)
    {
        throw new NotImplementedException("the ui lab is not written yet");
    }
}
