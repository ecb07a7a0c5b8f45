using System;
using WelmeDor.Core;

// Tests share the add-in's settings and model, so none runs beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WelmeDor.Tests
{
    // A test runs on the add-in's default settings and built-in model, and the user's
    // settings are put back afterwards.
    sealed class SettingsScope : IDisposable
    {
        readonly string type = Settings.Type, style = Settings.Style, model = Settings.ModelPath;
        readonly bool pairing = Settings.Pairing, furniture = Settings.Furniture;

        public SettingsScope()
        {
            Settings.Type = null;
            Settings.Style = null;
            Settings.ModelPath = null;
            Settings.Pairing = true;
            Settings.Furniture = true;
            ModelStore.Get(true);
        }

        public void Dispose()
        {
            Settings.Type = type;
            Settings.Style = style;
            Settings.ModelPath = model;
            Settings.Pairing = pairing;
            Settings.Furniture = furniture;
            Settings.Save();
            ModelStore.Get(true);
        }
    }
}
