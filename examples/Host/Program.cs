using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Telephony.Config;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.TeamDesk.License;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.TeamDesk.Host
{
    /// <summary>
    /// Does the server's part of starting the module: it fills the stand-ins the server would
    /// provide, starts the module the way the server does, reports what started and ends.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // The server's user directory, with a few users, registered with the loader.
            var userDirectory = new ATUserDirectory();
            userDirectory.AddUser(new ATGuid(Guid.NewGuid()), "CN=Alice Agent");
            userDirectory.AddUser(new ATGuid(Guid.NewGuid()), "CN=Bob Supervisor");
            userDirectory.AddUser(new ATGuid(Guid.NewGuid()), "CN=Carol Locked", a_interlock: true);
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, userDirectory);

            // One PBX gateway that call-center queues may forward through.
            ATTConfigManager.AddGateway(Guid.NewGuid(), true, true);

            // The server's start: Init prepares the "Main" database and the default sounds, then
            // the server's licence manager asks for a reload.
            TeamDeskLicenseManager.Instance.Init();
            TeamDeskLicenseManager.Instance.OnReload();

            CCConfigurationManager configuration = CCConfigurationManager.Instance;
            Console.WriteLine($"Containers: {configuration.GetContainers().Count}");
            foreach (CCConfigurationContainerBase container in configuration.GetContainers())
            {
                Console.WriteLine($"  {container.ID} {container.Name}");
            }

            int defaultSounds = 0;
            foreach (ATCallCenterSoundLanguage language in Enum.GetValues(typeof(ATCallCenterSoundLanguage)))
            {
                foreach (ATCallCenterSoundUsage usage in Enum.GetValues(typeof(ATCallCenterSoundUsage)))
                {
                    Guid soundId = configuration.GetDefaultSoundID(language, usage);
                    CCConfigurationSound sound = soundId == Guid.Empty ? null : configuration.GetSound(soundId);
                    if (sound != null)
                    {
                        defaultSounds++;
                        Console.WriteLine($"  default sound {sound.ID} {sound.SoundUsage} {language} ({sound.FileName})");
                    }
                }
            }
            Console.WriteLine($"Default sounds stored: {defaultSounds}");
            return defaultSounds > 0 ? 0 : 1;
        }
    }
}
