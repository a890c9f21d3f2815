/*
 * Holds one game server's endpoint (name, host, game port, query port) and its Workshop mod list,
 * and checks them, throwing InvalidDataException with a user-facing message on the first failed
 * rule. ApplyConfiguredEndpoint copies a validated endpoint from another profile and reports
 * whether anything changed; Validate runs the endpoint checks and then the mod checks.
 */
namespace DravoTor.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

public sealed class ServerProfile
{
    public bool ModsConfigured { get; set; }

    /// <summary>
    /// The other profile is validated first, so a bad endpoint throws before this profile changes.
    /// Host matches case-insensitively, so "Example.com" versus "example.com" with equal ports
    /// returns false. ServerName is not copied.
    /// </summary>
    public bool ApplyConfiguredEndpoint(ServerProfile configured)
    {
        configured.ValidateEndpoint();
        if (Host.Equals(configured.Host, StringComparison.OrdinalIgnoreCase) && Port == configured.Port &&
            QueryPort == configured.QueryPort)
        {
            return false;
        }

        Host = configured.Host;
        Port = configured.Port;
        QueryPort = configured.QueryPort;
        return true;
    }

    public void Validate()
    {
        ValidateEndpoint();
        ValidateMods();
    }

    public void ValidateEndpoint()
    {
        if (string.IsNullOrWhiteSpace(ServerName)) throw new InvalidDataException("กรุณาระบุชื่อเซิร์ฟเวอร์");
        // Any address that parses as IP but not IPv4, such as "::1", is rejected.
        if (string.IsNullOrWhiteSpace(Host) || Uri.CheckHostName(Host) == UriHostNameType.Unknown ||
            Host.Any(c => char.IsWhiteSpace(c) || c is '/' or '\\' or ';' or '"') ||
            IPAddress.TryParse(Host, out var address) && address.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidDataException("กรุณาระบุ IPv4 หรือชื่อโดเมนของเซิร์ฟเวอร์ โดยไม่ใส่พอร์ต");
        if (Port is < 1 or > 65535) throw new InvalidDataException("พอร์ตต้องอยู่ระหว่าง 1–65535");
        if (QueryPort is < 1 or > 65535) throw new InvalidDataException("Query port ต้องอยู่ระหว่าง 1–65535");
    }

    public void ValidateMods()
    {
        // ModsConfigured must be set to true first; otherwise this throws even for a valid list.
        if (!ModsConfigured)
            throw new InvalidDataException("ยังอ่านรายการ Mods จากเซิร์ฟเวอร์ไม่สำเร็จ กรุณารอเซิร์ฟเวอร์พร้อมแล้วลองใหม่");
        if (Mods is null || Mods.Count > 512 || Mods.Any(m => m is null || m.Id == 0 || string.IsNullOrWhiteSpace(m.Name)))
            throw new InvalidDataException("รายการ Mods ไม่ถูกต้อง (สูงสุด 512 รายการ)");
        // Ids 1, 2, 2 give two distinct against a count of three, so this throws. Repeated names
        // are allowed.
        if (Mods.Select(m => m.Id).Distinct().Count() != Mods.Count)
            throw new InvalidDataException("มี Workshop ID ซ้ำในรายการ Mods");
    }

    public string ServerName { get; set; } = "VELNEVEX DAYZ";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 2302;
    public int QueryPort { get; set; } = 27016;
    public bool DiscoverModsFromServer { get; set; } = true;

    public List<WorkshopMod> Mods { get; set; } = new();
}
