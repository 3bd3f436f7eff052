/*
 * Round-trips a server.properties file through ServerPropertiesDocument. It loads a value
 * continued with a backslash, sets existing and new keys, saves, and compares the exact lines. It
 * then reloads the file and applies the values to a ServerProfile.
 */
using MCStudio.Models;
using MCStudio.Services;
using Xunit;

namespace Tests;

public class ServerPropertiesTests
{
    [Fact]
    public void SetAndSave_KeepsCommentsUnknownKeysAndOrder()
    {
        var path = Path.Combine(TestSupport.NewTempDir(), "server.properties");
        // A trailing backslash continues motd onto the next line. The leading spaces of that line
        // are dropped, which gives "first part second part".
        File.WriteAllText(path, string.Join("\n",
            "#Minecraft server properties",
            "custom-key=keep me",
            "motd=first part \\",
            "    second part",
            "server-port=25565",
            "another.unknown=x\\:y",
            ""));

        var doc = ServerPropertiesDocument.Load(path);
        Assert.Equal("first part second part", doc.Get("motd"));

        // The value mixes a section sign, Chinese text, a colon and an equals sign, and Save has
        // to escape each of them.
        const string motd = "§a中文服务器: a=b";
        doc.Set("motd", motd);
        doc.Set("server-port", "25570");
        doc.Set("pvp", "false");
        doc.Save(path);

        // The continued motd became one line, the keys below it stayed in place, the new key went last.
        var lines = File.ReadAllLines(path);
        Assert.Equal(new[]
        {
            "#Minecraft server properties",
            "custom-key=keep me",
            "motd=\\u00A7a\\u4E2D\\u6587\\u670D\\u52A1\\u5668\\: a\\=b",
            "server-port=25570",
            "another.unknown=x\\:y",
            "pvp=false",
        }, lines);

        var again = ServerPropertiesDocument.Load(path);
        Assert.Equal(motd, again.Get("motd"));
        Assert.Equal("25570", again.Get("server-port"));
        Assert.Equal("false", again.Get("pvp"));
        Assert.Equal("keep me", again.Get("custom-key"));
        Assert.Equal("x:y", again.Get("another.unknown"));

        var profile = new ServerProfile();
        // ApplyTo parses the strings into typed fields: the port as an int and pvp=false as a
        // bool.
        again.ApplyTo(profile);
        Assert.Equal(25570, profile.Port);
        Assert.Equal(motd, profile.Motd);
        Assert.False(profile.Pvp);
    }
}
