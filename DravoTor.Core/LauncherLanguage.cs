/*
 * Supplies the launcher window's texts in Thai or English and tells listeners when the choice
 * changes. Keys pairs a key with its Thai and English text, read through the indexer. Phrases
 * holds Thai texts built elsewhere, including the whole or fixed parts of messages thrown by
 * LaunchPlan, LaunchGuard and BlockedPrograms. Both tables are merged into Replacements, which
 * Translate walks to turn a finished Thai string into English. The only changing state is Code:
 * SetLanguage sets it and raises PropertyChanged, and the indexer and Translate read it on every
 * call, so a text built before a switch stays in the old language until it is fetched again.
 */
using System.ComponentModel;
using System.Globalization;

namespace DravoTor.Core;

/// <summary>
/// The window's language, Thai unless English is chosen: the texts of its keys, and Translate for
/// the Thai texts the window builds itself.
/// </summary>
public sealed class LauncherLanguage : INotifyPropertyChanged
{
    /// <summary>
    /// The Thai half of each pair also goes into Replacements, so a key's Thai text that has
    /// already been placed in a composed string can still be turned into English by Translate.
    /// </summary>
    static readonly Dictionary<string, (string Thai, string English)> Keys = new()
    {
        ["GuardBeforeLaunch"] = ("ตรวจโปรแกรมต้องห้ามก่อนเข้าเกม", "Blocked programs are checked before launch"),
        ["GuardBlockInfo"] = ("กรุณาปิดโปรแกรมในรายการด้านล่าง แล้วกดตรวจอีกครั้ง", "Close the programs listed below, then check again."),
        ["GuardBlocked"] = ("พบโปรแกรมต้องห้าม", "Blocked program found"),
        ["GuardChecking"] = ("กำลังตรวจโปรแกรมต้องห้าม…", "Checking for blocked programs…"),
        ["GuardClosePrograms"] = ("กรุณาปิดโปรแกรมต้องห้าม", "Close the blocked programs"),
        ["GuardPassed"] = ("ผ่านการตรวจโปรแกรมแล้ว", "Program check passed"),
        ["GuardUnavailable"] = ("ตรวจโปรแกรมต้องห้ามไม่ได้", "Program check unavailable"),
        ["LaunchModsHint"] = ("กำลังตรวจและดาวน์โหลด Mods ผ่าน Steam", "Checking and downloading mods through Steam"),
        ["LaunchNotReady"] = ("DayZ ยังไม่เปิด", "DayZ did not open"),
        ["LaunchNotStarted"] = ("ไม่พบ DayZ หรือ BattlEye ภายใน 30 วินาที กรุณาลองอีกครั้ง", "Neither DayZ nor BattlEye started within 30 seconds. Please try again."),
        ["LaunchPreparing"] = ("กำลังเตรียมเข้าเซิร์ฟเวอร์", "Preparing to join the server"),
        ["LaunchSlow"] = ("DayZ เปิดช้ากว่าปกติ กรุณาตรวจหน้าต่าง BattlEye หรือ Steam", "DayZ is taking long to open. Check the BattlEye or Steam window."),
        ["LaunchWaiting"] = ("กำลังรอหน้าต่าง DayZ…", "Waiting for the DayZ window…"),
        ["LaunchWindowHint"] = ("Launcher จะย่อลงเมื่อหน้าต่างเกมปรากฏ", "The launcher minimizes when the game window appears"),
        ["NameRequiredDetail"] = ("กรุณาใส่ชื่อตัวละครก่อนเข้าเซิร์ฟเวอร์", "Enter your character name before joining the server."),
        ["NameRequiredTitle"] = ("ยังไม่ได้ใส่ชื่อตัวละคร", "Character name required"),
        ["NewsPause"] = ("หยุดข่าวชั่วคราว", "Pause news"),
        ["NewsResume"] = ("เล่นข่าวต่อ", "Resume news"),
        ["ServerStatus"] = ("สถานะเซิร์ฟเวอร์", "SERVER STATUS"),
        ["UpdateAutoDownloadInfo"] = ("กำลังดาวน์โหลดรุ่นใหม่อัตโนมัติ Launcher จะเปิดใหม่เมื่อติดตั้งเสร็จ", "Downloading the new version automatically. The launcher restarts once it is installed."),
        ["UpdateAvailable"] = ("มีอัปเดต Launcher", "Launcher update available"),
        ["UpdateDownloadInfo"] = ("กำลังดาวน์โหลดตัวติดตั้งที่ลงลายเซ็นแล้ว", "Downloading the signed installer."),
        ["UpdateDownloading"] = ("กำลังดาวน์โหลด…", "Downloading…"),
        ["UpdateFailed"] = ("อัปเดตไม่สำเร็จ", "Update failed"),
        ["UpdateInstalling"] = ("ติดตั้งและเปิดใหม่", "Install and restart"),
        ["UpdateIntro"] = ("มี Launcher รุ่นใหม่พร้อมให้อัปเดต", "A new launcher version is ready."),
        ["UpdateNow"] = ("อัปเดตตอนนี้", "Update now"),
        ["UpdateReady"] = ("พร้อมติดตั้ง", "Ready to install"),
        ["UpdateReadyInfo"] = ("ดาวน์โหลดและตรวจไฟล์แล้ว กดติดตั้งเพื่อเปิด Launcher ใหม่", "Downloaded and verified. Install to restart the launcher."),
        ["UpdateRestartNote"] = ("Launcher จะปิดและเปิดใหม่ระหว่างติดตั้ง", "The launcher closes and reopens while installing."),
        ["UpdateRetry"] = ("ลองอีกครั้ง", "Try again"),
        ["UpdateVerifyInfo"] = ("กำลังตรวจ SHA-256 ของตัวติดตั้งก่อนติดตั้ง", "Checking the installer's SHA-256 before installing."),
        ["UpdateVerifying"] = ("กำลังตรวจตัวติดตั้ง…", "Verifying the installer…"),
        ["UpdateWaitForGameInfo"] = ("กรุณาปิด DayZ ก่อน Launcher จะอัปเดตเมื่อเกมปิดแล้ว", "Close DayZ first. The launcher updates once the game has closed."),
        ["UpdateWaitingGame"] = ("รอปิดเกมเพื่ออัปเดต", "Waiting for the game to close")
    };

    /// <summary>
    /// The Thai texts the window builds itself, whole or as the fixed part of a composed text.
    /// </summary>
    static readonly Dictionary<string, string> Phrases = new()
    {
        ["กำลังเชื่อมต่อเซิร์ฟเวอร์…"] = "Connecting to the server…",
        ["รอเซิร์ฟเวอร์ตอบ • ตรวจใหม่อัตโนมัติทุก 30 วินาที"] = "Waiting for the server • rechecking every 30 seconds",
        [" • อัปเดต "] = " • updated ",
        [" Mods • อ่านรายการจากเซิร์ฟเวอร์อัตโนมัติ"] = " Mods • list read from the server automatically",
        ["รอเซิร์ฟเวอร์ออนไลน์เพื่ออ่านรายการ Mods"] = "Waiting for the server to come online to read its mods",
        ["กำลังอ่านรายการ Mods อัตโนมัติ…"] = "Reading the mod list automatically…",
        ["เกมกำลังเปิดอยู่"] = "Game is running",
        ["กำลังเปิด DayZ…"] = "Starting DayZ…",
        ["▶   เข้าเซิร์ฟเวอร์"] = "▶   Join server",
        ["กรุณาปิด DayZ ก่อนเข้าเซิร์ฟเวอร์อีกครั้ง"] = "Close DayZ before joining the server again",
        ["ตรวจ Mods อัตโนมัติก่อนเปิดเกม"] = "Mods are checked automatically before the game starts",
        ["ตรวจรายการโปรแกรมไม่สำเร็จ กรุณาลองอีกครั้ง"] = "Could not check the running programs. Please try again.",
        ["กำลังเตรียม Mods"] = "Preparing mods",
        ["ตรวจรายการล่าสุดจากเซิร์ฟเวอร์…"] = "Checking the latest list from the server…",
        ["กำลังเปิด DayZ"] = "Starting DayZ",
        ["ผ่าน BattlEye"] = "through BattlEye",
        ["คืนขนาดหน้าต่าง"] = "Restore window",
        ["ขยายเต็มจอ"] = "Maximize",
        ["ไม่พบ public key อัปเดต"] = "Update public key not found",
        ["กำลังตรวจเวอร์ชัน…"] = "Checking version…",
        ["ใช้ Launcher รุ่นล่าสุดแล้ว"] = "You have the latest launcher",
        ["มีรุ่นใหม่ v"] = "New version v",
        [" · ตรวจอัปเดต"] = " · check for updates",
        [" · ตรวจใหม่"] = " · check again",
        ["ตรวจอัปเดต Launcher ไม่สำเร็จ"] = "Launcher update check failed",
        ["ลองใหม่ภายหลังได้ โดยยังใช้ Launcher รุ่นปัจจุบันได้"] = "Try again later. The current launcher still works.",
        ["กำลังอัปเดต Launcher เป็น v"] = "Updating the launcher to v",
        ["ดาวน์โหลดตัวติดตั้งที่ตรวจลายเซ็นแล้ว…"] = "Downloading the signature-checked installer…",
        ["ดาวน์โหลด Launcher "] = "Downloading launcher ",
        ["อัปเดต v"] = "Update v",
        [" · เปิดใหม่"] = " · restart",
        ["หยุดดาวน์โหลดแล้ว กดอัปเดตเพื่อลองใหม่ได้"] = "Download stopped. Press update to try again.",
        ["SHA-256 ของตัวติดตั้งไม่ถูกต้อง จะไม่ติดตั้งไฟล์นี้"] = "The installer's SHA-256 does not match. It will not be installed.",
        ["เปิดตัวติดตั้งรุ่นใหม่แล้ว"] = "The new installer has been opened",
        ["ติดตั้งครั้งแรกเพื่อเปิดใช้การอัปเดตอัตโนมัติ"] = "Install it once to turn on automatic updates",
        ["เปิดตัวช่วยอัปเดตไม่สำเร็จ"] = "Could not start the update helper",
        ["อัปเดต Launcher เป็น v"] = "Launcher updated to v",
        [" แล้ว"] = "",
        ["อัปเดต Launcher ไม่สำเร็จ"] = "Launcher update failed",
        ["พร้อมใช้งาน"] = "Ready",
        ["โปรไฟล์เซิร์ฟเวอร์ไม่ถูกต้อง"] = "The server profile is invalid",
        ["กรุณาปิด DayZ ก่อนอัปเดต Mods"] = "Close DayZ before updating mods",
        ["Mods พร้อมใช้งานแล้ว"] = "Mods are ready",
        ["ตรวจครบ "] = "Checked ",
        [" รายการ"] = " items",
        ["กำลังเข้าเซิร์ฟเวอร์"] = "Joining the server",
        ["ตรวจรายการ Mods อีกครั้งก่อนเปิด DayZ…"] = "Checking the mod list again before starting DayZ…",
        ["เซิร์ฟเวอร์เปลี่ยนรายการ Mods ระหว่างอัปเดต กรุณากดเข้าเซิร์ฟเวอร์อีกครั้ง"] = "The server changed its mods during the update. Press join again.",
        ["DayZ เปิดอยู่แล้ว กรุณาปิดเกมก่อนเข้าเซิร์ฟเวอร์อีกครั้ง"] = "DayZ is already running. Close it before joining again.",
        ["Windows เปิด DayZ ไม่สำเร็จ"] = "Windows could not start DayZ",
        ["ยกเลิกการรอแล้ว"] = "Stopped waiting",
        ["Steam อาจยังดาวน์โหลดต่อในหน้า Downloads"] = "Steam may keep downloading on its Downloads page",
        ["กำลังอ่านข้อมูล Mods"] = "Reading mod details",
        ["ยกเลิกแล้ว"] = "Cancelled",
        ["เลือกโฟลเดอร์ DayZ ที่ติดตั้งผ่าน Steam"] = "Choose the DayZ folder installed through Steam",
        ["กรุณาเลือกโฟลเดอร์ที่มี DayZ_BE.exe และ DayZ_x64.exe"] = "Choose the folder that holds DayZ_BE.exe and DayZ_x64.exe",
        ["ยังดำเนินการไม่สำเร็จ"] = "Not completed",
        ["รอ Steam เริ่มดาวน์โหลด…"] = "Waiting for Steam to start downloading…",
        ["กำลังดาวน์โหลด"] = "Downloading",
        ["ตรวจสอบ"] = "Checking",
        ["สมัครรับ Mod"] = "Subscribing",
        ["ไฟล์ไม่ครบ"] = "Files incomplete",
        ["ชื่อตัวละครยาวเกิน "] = "The character name is longer than ",
        [" ตัวอักษร"] = " characters",
        ["ชื่อตัวละครต้องไม่มีเครื่องหมายคำพูดหรืออักขระควบคุม"] = "The character name must not contain quotes or control characters",
        ["รายการโปรแกรมต้องห้ามไม่ถูกต้อง กรุณาติดตั้ง Launcher ใหม่"] = "The blocked program list is invalid. Please reinstall the launcher.",
        ["อ่านรายการโปรแกรมต้องห้ามไม่ได้ กรุณาติดตั้ง Launcher ใหม่"] = "The blocked program list cannot be read. Please reinstall the launcher."
    };

    /// <summary>
    /// Longest first, so a whole phrase is replaced before any shorter phrase inside it.
    /// </summary>
    static readonly KeyValuePair<string, string>[] Replacements = Keys.Values
        .Select(text => KeyValuePair.Create(text.Thai, text.English))
        .Concat(Phrases)
        .OrderByDescending(pair => pair.Key.Length)
        .ToArray();

    /// <summary>
    /// Raised only from SetLanguage, with a null property name, which by the INotifyPropertyChanged
    /// convention means every property changed. Bindings to the indexer and Culture therefore
    /// re-read as well as those to Code.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Starts as "th". SetLanguage is its only writer and stores only "th" or "en".
    /// </summary>
    public string Code { get; private set; } = "th";

    public bool IsEnglish => Code == "en";

    /// <summary>
    /// Gives en-US for English and th-TH for anything else, matching the two values Code can hold.
    /// </summary>
    public CultureInfo Culture => CultureInfo.GetCultureInfo(IsEnglish ? "en-US" : "th-TH");

    /// <summary>
    /// A key missing from Keys comes back as the key itself in both languages. For example,
    /// this["Missing"] gives "Missing", so a misspelt key shows on screen instead of throwing.
    /// </summary>
    public string this[string key] => Keys.TryGetValue(key, out var text) ? IsEnglish ? text.English : text.Thai : key;

    /// <summary>
    /// "en" chooses English and anything else Thai; listeners hear only of a real change.
    /// </summary>
    public void SetLanguage(string? code)
    {
        // The comparison is exact and case-sensitive. For example, "en" gives "en", while "EN",
        // "en-US", "" and null all give "th".
        var next = code == "en" ? "en" : "th";
        // Choosing the language already in use changes nothing and raises no event, so bindings
        // are not refreshed for nothing.
        if (next == Code) return;
        Code = next;
        // The null name asks every binding on this object to refresh, because each keyed text
        // depends on Code.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>
    /// With English on, each known Thai phrase in the text becomes its English; any other text, and
    /// every text with Thai on, passes unchanged.
    /// </summary>
    public string Translate(string text)
    {
        // With Thai on, the text returns untouched. Null and empty text return as they came, with
        // no lookup.
        if (!IsEnglish || string.IsNullOrEmpty(text)) return text;
        // Replacements is sorted longest Thai first, so a long phrase is replaced whole before a
        // shorter phrase inside it can split it. For example, "กำลังอัปเดต Launcher เป็น v" is
        // replaced before "อัปเดต Launcher เป็น v" and becomes "Updating the launcher to v". For
        // "อัปเดต Launcher เป็น v1.2.3 แล้ว", the first part becomes "Launcher updated to v" and "
        // แล้ว" maps to an empty string, which gives "Launcher updated to v1.2.3".
        foreach (var (thai, english) in Replacements)
        {
            // Matching is ordinal, so a Thai phrase must occur character for character. Each
            // English value holds no Thai, so a later, shorter entry can only match Thai that is
            // still left in the text. For example, "ชื่อตัวละครยาวเกิน 32 ตัวอักษร" becomes "The
            // character name is longer than 32 characters" through two fixed parts around the
            // number.
            if (text.Contains(thai, StringComparison.Ordinal))
                text = text.Replace(thai, english, StringComparison.Ordinal);
        }
        // Thai that is in neither table stays as it was, so a mixed string can come back partly
        // translated.
        return text;
    }
}
