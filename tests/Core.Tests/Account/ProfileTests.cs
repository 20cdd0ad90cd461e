/*
 * Exercises profile persistence. Saving seals each profile with DpapiBox into a ".prof" file under
 * AppConfig.BaseDir, and listing and loading skip files that fail to unseal. Unsealing also
 * depends on the VELVINEX_KEY environment variable. The last test swaps ProfileService.Instance
 * for an in-memory IProfileService and puts the original back in finally, so later tests keep the
 * file-backed service.
 */
using System.Security.Cryptography;
using System.Text;
using VelviNex.Shared;
using VelviNex.Shared.Data;
using VelviNex.Shared.Models;
using VelviNex.Shared.Security;
using Xunit;

namespace Core.Tests.Account;

public class ProfileTests
{
    private static readonly string Dir = Path.Combine(AppConfig.BaseDir, "profiles");

    [Fact]
    public void Profiles_are_saved_protected_without_password_then_listed_and_loaded()
    {
        // Confirms the profile folder lies under HOME before any file is written there.
        Assert.StartsWith(Environment.GetEnvironmentVariable("HOME")!, Dir);
        // The slash in the name becomes an underscore in the file name (Ana_Silva.prof). Save must
        // leave the in-memory password untouched.
        var ana = new Profile { Name = "Ana/Silva", Email = "ana@x.com", Password = "segredo", Role = "admin", ServerUserId = 7 };
        ProfileService.Save(ana);
        Assert.Equal("segredo", ana.Password);

        var file = Path.Combine(Dir, "Ana_Silva.prof");
        // Unsealing by hand shows the stored JSON leaves the password out, and the raw file bytes
        // do not show the email in clear text.
        var json = Encoding.UTF8.GetString(DpapiBox.Unprotect(File.ReadAllBytes(file)));
        Assert.DoesNotContain("segredo", json);
        Assert.DoesNotContain("ana@x.com", File.ReadAllText(file));

        // A file that fails to unseal is left out by List and makes TryLoad return false rather
        // than throw. Listed profiles come back with an empty password.
        File.WriteAllText(Path.Combine(Dir, "corrupt.prof"), "not protected");
        Assert.Contains(ProfileService.List(), p => p.Email == "ana@x.com" && p.Password == "");
        Assert.DoesNotContain(ProfileService.List(), p => p.Name == "corrupt");

        Assert.True(ProfileService.TryLoad("Ana/Silva", out var loaded));
        Assert.Equal(("admin", 7, ""), (loaded!.Role, loaded.ServerUserId, loaded.Password));
        Assert.False(ProfileService.TryLoad("corrupt", out _));
        // An unknown name gives false with the out value null.
        Assert.False(ProfileService.TryLoad("nobody", out var none));
        Assert.Null(none);
    }

    [Fact]
    public void Protection_is_bound_to_the_entropy_and_refuses_changed_data()
    {
        // On this host both id providers report their fallback values.
        Assert.Equal(("unknown-machine", "unknown-sid"), (MachineIdProvider.GetMachineGuid(), MachineIdProvider.GetUserSid()));
        var sealedBytes = DpapiBox.Protect("dados"u8);
        Assert.Equal("dados", Encoding.UTF8.GetString(DpapiBox.Unprotect(sealedBytes)));

        var changed = (byte[])sealedBytes.Clone();
        // Flipping one bit in the last byte must fail authentication. Unsealing with null entropy
        // under CurrentUser must fail too, so DpapiBox seals with other associated data than that.
        changed[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => DpapiBox.Unprotect(changed));
        Assert.ThrowsAny<CryptographicException>(() => ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser));

        ProfileService.Save(new Profile { Name = "bound" });
        // Changing VELVINEX_KEY makes the saved profile unreadable. The finally clears the
        // variable again so the next load, and other tests, see the original key.
        Environment.SetEnvironmentVariable("VELVINEX_KEY", "another machine");
        try
        {
            Assert.False(ProfileService.TryLoad("bound", out _));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELVINEX_KEY", null);
        }
        Assert.True(ProfileService.TryLoad("bound", out _));
    }

    private sealed class MemoryProfiles : IProfileService
    {
        public readonly List<Profile> Saved = new();
        public IEnumerable<Profile> List() => Saved;
        public void Save(Profile p) => Saved.Add(p);
        /// <summary>
        /// Assigns p before testing it, so TryLoad returns true exactly when a profile of that name
        /// was saved.
        /// </summary>
        public bool TryLoad(string name, out Profile? p) => (p = Saved.Find(x => x.Name == name)) is not null;
    }

    [Fact]
    public void The_service_instance_can_be_replaced()
    {
        var original = ProfileService.Instance;
        var memory = new MemoryProfiles();
        // The static ProfileService calls go through Instance, so the fake captures the save. The
        // finally restores the file-backed service even when an assert fails.
        ProfileService.Instance = memory;
        try
        {
            ProfileService.Save(new Profile { Name = "mem" });
            Assert.True(ProfileService.TryLoad("mem", out _));
            Assert.Single(ProfileService.List());
        }
        finally
        {
            ProfileService.Instance = original;
        }
        // The in-memory profile never reached disk, so the restored service cannot find it.
        Assert.False(ProfileService.TryLoad("mem", out _));
    }
}
