/*
 * Stores each Profile as indented JSON in a "profiles" folder under AppConfig.BaseDir, passing the
 * bytes through DpapiBox.Protect on write and DpapiBox.Unprotect on read. File names come from the
 * sanitized profile name, so Save and TryLoad with the same name reach the same file.
 */
using System.Text.Json;
using VelviNex.Shared.Models;
using VelviNex.Shared.Security;

namespace VelviNex.Shared.Data;

public class DefaultProfileService : IProfileService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private static string Dir => Path.Combine(AppConfig.BaseDir, "profiles");

    public IEnumerable<Profile> List()
    {
        // Results are yielded lazily; the folder is created on each enumeration, and files that
        // fail to read, unprotect or parse are skipped.
        Directory.CreateDirectory(Dir);

        foreach (var file in Directory.EnumerateFiles(Dir, "*.prof"))
        {
            Profile? profile = null;
            try
            {
                var enc = File.ReadAllBytes(file);
                var dec = DpapiBox.Unprotect(enc);
                profile = JsonSerializer.Deserialize<Profile>(dec);
            }
            catch
            {
                // ignore corrupt/unreadable profile
            }

            if (profile is not null)
                yield return profile;
        }
    }

    public void Save(Profile p)
    {
        Directory.CreateDirectory(Dir);

        var oldPassword = p.Password;
        // The password is blanked so it is never serialized, then restored in finally even if
        // serialization or the write throws.
        p.Password = "";

        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(p, JsonOptions);
            var enc = DpapiBox.Protect(bytes);

            var fileName = Sanitize(p.Name) + ".prof";
            var path = Path.Combine(Dir, fileName);

            File.WriteAllBytes(path, enc);
        }
        finally
        {
            p.Password = oldPassword;
        }
    }

    public bool TryLoad(string name, out Profile? p)
    {
        p = null;

        var fileName = Sanitize(name) + ".prof";
        var path = Path.Combine(Dir, fileName);

        if (!File.Exists(path))
            return false;

        try
        {
            var enc = File.ReadAllBytes(path);
            var dec = DpapiBox.Unprotect(enc);
            p = JsonSerializer.Deserialize<Profile>(dec);
            return p is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims, e.g. "a/b " becomes "a_b";
    /// distinct names can map to one file, and a later Save overwrites it.
    /// </summary>
    private static string Sanitize(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');

        return s.Trim();
    }
}
