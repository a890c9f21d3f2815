/*
 * Tests ServerProfile's endpoint and mod validation, and how a shipped endpoint is applied over a
 * saved profile.
 */
using DravoTor.Core;

namespace DravoTor.Tests;

public class ServerProfileTests
{
    /// <summary>
    /// The refused inputs are an IPv6 literal, a host with a port in it, port 0, and a query port
    /// of 65536.
    /// </summary>
    [Theory]
    [InlineData("::1", 2302, 27016)]
    [InlineData("play.community.example:2302", 2302, 27016)]
    [InlineData("127.0.0.1", 0, 27016)]
    [InlineData("127.0.0.1", 2302, 65536)]
    public void ValidateEndpoint_RefusesIPv6PortsInTheHostAndPortsOutOfRange(string host, int port, int queryPort)
    {
        var profile = new ServerProfile { Host = host, Port = port, QueryPort = queryPort };
        Assert.Throws<InvalidDataException>(profile.ValidateEndpoint);
    }

    [Fact]
    public void ValidateMods_RefusesADuplicateId()
    {
        var profile = new ServerProfile { Host = "127.0.0.1", ModsConfigured = true, Mods = [new(1001, "A"), new(1001, "B")] };
        // When mods are configured, Validate refuses two mods with the same id.
        Assert.Throws<InvalidDataException>(profile.Validate);
    }

    [Fact]
    public void ApplyConfiguredEndpoint_TakesTheShippedEndpointAndKeepsTheMods()
    {
        var saved = new ServerProfile { Host = "old.community.example", Port = 2302, QueryPort = 27016, Mods = [new(1001, "A")] };
        var configured = new ServerProfile { Host = "127.0.0.1", Port = 2402, QueryPort = 27116 };

        // True signals a change. The saved mods are kept.
        Assert.True(saved.ApplyConfiguredEndpoint(configured));
        Assert.Equal(("127.0.0.1", 2402, 27116, 1), (saved.Host, saved.Port, saved.QueryPort, saved.Mods.Count));
        // An endpoint differing only in host case counts as unchanged, so the method returns
        // false.
        Assert.False(saved.ApplyConfiguredEndpoint(new ServerProfile { Host = "127.0.0.1".ToUpperInvariant(), Port = 2402, QueryPort = 27116 }));
    }
}
