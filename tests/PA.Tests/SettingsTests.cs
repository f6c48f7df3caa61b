/*
 * Checks, for each database kind, that the e-mail model and the video tip flag survive a save and
 * reread of Settings. A fresh database reports itself unregistered, and decrypting 64
 * pseudo-random bytes as a registration throws.
 */
using System;
using BusinessPA.BusObjects;
using MineRex;
using Xunit;

namespace PA.Tests
{
    /// <summary>Registration, e-mail template and program settings. (Company information keeps a
    /// WPF image in its business object and cannot load where WPF is absent.)</summary>
    public class SettingsTests
    {
        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void SettingsAreSavedAndReadBack(string kind)
        {
            Db.Use(kind);
            Settings settings = Settings.GetSettings();
            // A unique model text proves the value read back comes from this save.
            string model = Db.Unique("Prezado(a), ");
            settings.EmailRegModel = model;
            settings.DontShowTrainningVideoTip = true;
            settings.Save();

            Settings read = Settings.GetSettings();
            Assert.Equal(model, read.EmailRegModel);
            Assert.True(read.DontShowTrainningVideoTip);
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void UnregisteredAndAnInvalidKeyIsRefused(string kind)
        {
            Db.Use(kind);
            Assert.False(Registration.GetRegistration().RegisteredApp);
            byte[] notAKey = new byte[64];
            // Seed 7 makes the same 64 bytes every run.
            new Random(7).NextBytes(notAKey);
            Assert.ThrowsAny<Exception>(() => Util.DesserializeObject<Registration>(Util.DecryptBytes(notAKey, null)));
        }
    }
}
