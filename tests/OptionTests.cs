/*
 * Checks the option model. Settings change in memory and reach storage only through
 * SaveClientConfig, and change streams publish updates. Reading any setting loads and replays the
 * saved config, and GDPR consent outlives Delete. The read-drama and read-tips models are checked
 * here too, each saved and cleared through a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrateVo.DotRike.DataModels;
using BrateVo.DotRike.Game.Children;
using OcCommon.Storage;
using Xunit;

namespace BrateVo.DotRike.Game.Tests
{
    public class OptionTests
    {
        [Fact]
        public void SettingsReachStorageOnlyThroughSaveClientConfig()
        {
            var game = Game.Create();
            var o = game.OptionModel;
            o.BgmVolume = 0.5f;
            // Without a save, the reloaded model still has the default volume of 1.
            Assert.Equal(1f, Game.Reload(game).OptionModel.BgmVolume);
            (o.SeVolume, o.VoiceVolume, o.IsSignin, o.IsUseGamePad, o.IsLeftHanded) = (0.25f, 0f, true, false, false);
            (o.IsDashModeDisabled, o.DefaultIsAutoDash, o.UsePushNotifications, o.LanguageCode) = (true, true, true, LanguageCode.En);
            // The save writes the 0.5 volume set earlier along with the values assigned just
            // above.
            o.SaveClientConfig();

            o = Game.Reload(game).OptionModel;
            Assert.Equal((0.5f, 0.25f, 0f, true, false, false), (o.BgmVolume, o.SeVolume, o.VoiceVolume, o.IsSignin, o.IsUseGamePad, o.IsLeftHanded));
            Assert.Equal((true, true, true, LanguageCode.En), (o.IsDashModeDisabled, o.DefaultIsAutoDash, o.UsePushNotifications, o.LanguageCode));
        }

        [Fact]
        public void SettersPublishOnTheirChangeStreams()
        {
            var o = Game.Create().OptionModel;
            // Reading a setting first makes the saved config load now, so its replayed values do
            // not reach the handlers subscribed next.
            _ = o.BgmVolume;
            var seen = new List<object>();
            o.VolumeChanged.Subscribe(x => seen.Add(x.SeVolume));
            o.IsLeftHandedChanged.Subscribe(x => seen.Add(x));
            o.UsePushNotificationsChanged.Subscribe(x => seen.Add(x));
            o.SeVolume = 0.5f;
            o.IsLeftHanded = false;
            o.UsePushNotifications = true;
            // The first two entries come at subscription: the left-handed stream gives true and
            // the push stream gives false, while the volume stream waits for a change. The last
            // three follow the assignments.
            Assert.Equal(new object[] { true, false, 0.5, false, true }, seen);
        }

        [Fact]
        public void SaveBeforeAnySettingWasReadKeepsTheNextLoadWorking()
        {
            var game = Game.Create();
            game.OptionModel.SaveClientConfig();
            // Saving before any setting was read still leaves the reload on the default Ja.
            Assert.Equal(LanguageCode.Ja, Game.Reload(game).OptionModel.LanguageCode);
        }

        [Fact]
        public void ReadingASettingReplaysTheSavedGamePadDashAndLanguage()
        {
            var game = Game.Create();
            (game.OptionModel.IsUseGamePad, game.OptionModel.IsDashModeDisabled, game.OptionModel.LanguageCode) = (true, true, LanguageCode.En);
            game.OptionModel.SaveClientConfig();
            var o = Game.Reload(game).OptionModel;
            var last = (pad: false, dash: false, lang: LanguageCode.Ja);
            o.IsUseGamePadChanged.Subscribe(x => last.pad = x);
            o.DashModeChanged.Subscribe(x => last.dash = x);
            o.LanguageCodeChanged.Subscribe(x => last.lang = x);
            // Subscribers registered before the first read receive the saved values once a setting
            // is read.
            _ = o.BgmVolume;
            Assert.Equal((true, true, LanguageCode.En), last);
        }

        [Fact]
        public void DeleteDropsSettingsButKeepsGdprConsentUntilGdprDelete()
        {
            var game = Game.Create();
            Assert.False(game.OptionModel.GetGdprAgreed());
            game.OptionModel.SetGdprAgreed();
            game.OptionModel.LanguageCode = LanguageCode.En;
            game.OptionModel.SaveClientConfig();
            // Delete drops the saved language, so the reload shows Ja.
            game.OptionModel.Delete();

            var o = Game.Reload(game).OptionModel;
            Assert.Equal(LanguageCode.Ja, o.LanguageCode);
            // GDPR consent is kept apart from the settings and outlives Delete.
            Assert.True(o.GetGdprAgreed());
            // GdprDelete is what removes the consent.
            o.GdprDelete();
            Assert.False(Game.Reload(game).OptionModel.GetGdprAgreed());
        }

        [Fact]
        public void StaticLanguageCodeIsSharedWithTheGameSettings()
        {
            var game = Game.Create();
            // A second FolderStorage over the same Storage folder, for the static language
            // helpers.
            var storage = new FolderStorage(Path.Combine(Game.Dir(game), "Storage"));
            Assert.Equal(LanguageCode.Ja, OptionModel.GetCurrentLanguageCode(storage));
            OptionModel.SetCurrentLanguageCode(storage, LanguageCode.En);
            Assert.Equal(LanguageCode.En, OptionModel.GetCurrentLanguageCode(storage));
            // The static write is what the game settings read after a reload.
            Assert.Equal(LanguageCode.En, Game.Reload(game).OptionModel.LanguageCode);
            Assert.Equal("English", game.OptionModel.GetLanguageDisplayName(LanguageCode.En));
        }

        [Fact]
        public void ReadDramasMatchCategorySceneAndCharacterUntilCleared()
        {
            var game = Game.Create();
            game.ReadDramaModel.SetDramaAsRead(DramaCategory.Hint, 2, 1);
            game.ReadDramaModel.SetDramaAsRead(DramaCategory.Hint, 2, 17);
            var read = Game.Reload(game).ReadDramaModel;
            Assert.False(read.IsUnread(DramaCategory.Hint, 2, 1));
            Assert.False(read.IsUnread(DramaCategory.Hint, 2, 17));
            // With a null character, Hint scene 2 counts as read after the reads for characters 1
            // and 17.
            Assert.False(read.IsUnread(DramaCategory.Hint, 2, null));
            // Character 3 and the Main category stay unread, because category, scene and character
            // must all match.
            Assert.True(read.IsUnread(DramaCategory.Hint, 2, 3));
            Assert.True(read.IsUnread(DramaCategory.Main, 2, 1));
            read.ClearReadDramas();
            Assert.True(Game.Reload(game).ReadDramaModel.IsUnread(DramaCategory.Hint, 2, null));
        }

        [Fact]
        public void ReadTipsMatchDungeonAndTipUntilCleared()
        {
            var game = Game.Create();
            game.ReadTipsModel.SetTipsAsRead(2, 5);
            game.ReadTipsModel.SetTipsAsRead(3, 6);
            var tips = Game.Reload(game).ReadTipsModel;
            Assert.False(tips.IsUnread(2, 5));
            Assert.False(tips.IsUnread(3, 6));
            // Tip 5 was read only in dungeon 2, so it is still unread in dungeon 3.
            Assert.True(tips.IsUnread(3, 5));
            tips.ClearReadTips();
            Assert.True(Game.Reload(game).ReadTipsModel.IsUnread(2, 5));
        }
    }
}
