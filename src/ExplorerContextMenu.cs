/*
 * Manages the per-user registry entries behind a cascading Explorer context menu for files (*) and
 * folders (Directory). The verb tables describe the entries under each submenu, and the path
 * helpers build key names relative to HKEY_CURRENT_USER. Unregister deletes the shell key and all
 * four command stores under both roots, then tells Explorer to refresh. IsRegistered reports true
 * only when every one of those keys exists.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CreativeTools;

/// <summary>
/// エクスプローラの右クリックメニュー。登録は製品版限定機能のため無効化されており、
/// 呼ぶと例外になる。削除と登録確認は利用できる。
/// </summary>
public static class ExplorerContextMenu
{
    /// <summary>
    /// These are shell change-notification constants. The event says file associations changed, and
    /// the flag says the two item arguments are ID lists, which for this event are passed as zero.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const int SHCNF_IDLIST = 0;

    // SHChangeNotify: Windows Explorer に「関連付け(右クリックメニュー)が変わった」と通知する一方向通知。
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

    // HKCUへの登録先は、ファイル単体(*)とフォルダ(Directory)の2種類。
    private static readonly string[] Roots = ["*", "Directory"];

    // CommandStore名。ルート直下+画像変換/アスペクト比変更/大きさ変更の計4つ。
    private const string RootStoreName = "CreativeSupportTool";
    private const string ConvertStoreName = "CreativeSupportToolConvert";
    private const string CropStoreName = "CreativeSupportToolCrop";
    private const string ResizeStoreName = "CreativeSupportToolResize";

    // サブメニュー構成: 各サブメニュー配下のverb(CommandStore参照名・表示名・拡張子)
    private static readonly (string storeRef, string label, string extension)[] ConvertVerbs =
    [
        ("01png", "PNGへ変換", "png"),
        ("02jpg", "JPGへ変換", "jpg"),
        ("03webp", "WebPへ変換", "webp"),
        ("04dds", "DDSへ変換", "dds"),
    ];

    // 1:1(正方形)は向き不問、それ以外は向きに「横長/縦長」を付けて区別する。
    private static readonly (string storeRef, Conversion.AspectRatio ratio, string orientation)[] CropVerbs =
    [
        ("01_1x1", new Conversion.AspectRatio(1, 1), "正方形"),
        ("02_4x3", new Conversion.AspectRatio(4, 3), "横長"),
        ("03_3x4", new Conversion.AspectRatio(3, 4), "縦長"),
        ("04_16x9", new Conversion.AspectRatio(16, 9), "横長"),
        ("05_9x16", new Conversion.AspectRatio(9, 16), "縦長・TikTok/Shorts"),
    ];

    private static readonly (string storeRef, double percent)[] ResizeVerbs =
    [
        ("01_25", 25),
        ("02_50", 50),
        ("03_75", 75),
        ("04_200", 200),
    ];

    /// <summary>
    /// This is the parent shell key holding the top-level menu item for one root, relative to
    /// HKEY_CURRENT_USER.
    /// </summary>
    private static string ShellParentPath(string root) => $@"Software\Classes\{root}\shell\CreativeSupportTool";

    private static string StorePath(string root, string storeName) =>
        $@"Software\Classes\{root}\ContextMenus\{storeName}";

    // サブメニューが指すCommandStore: "{root}\ContextMenus\{storeName}"
    private static string ExtendedSubCommandsKeyValue(string root, string storeName) =>
        $@"{root}\ContextMenus\{storeName}";

    /// <summary>右クリックメニューを登録(製品版限定 — 無効化済みスタブ)。呼ぶとInvalidOperationException。</summary>
    public static void Register()
    {
        throw new InvalidOperationException("この機能は製品版でご利用いただけます");
    }

    /// <summary>右クリックメニューを削除し、エクスプローラに変更を通知する。</summary>
    public static void Unregister()
    {
        foreach (var root in Roots)
        {
            // With throwOnMissingSubKey set to false, absent keys are ignored, so this succeeds
            // when nothing or only part of the menu is registered.
            Registry.CurrentUser.DeleteSubKeyTree(ShellParentPath(root), false);
            Registry.CurrentUser.DeleteSubKeyTree(StorePath(root, RootStoreName), false);
            Registry.CurrentUser.DeleteSubKeyTree(StorePath(root, ConvertStoreName), false);
            Registry.CurrentUser.DeleteSubKeyTree(StorePath(root, CropStoreName), false);
            Registry.CurrentUser.DeleteSubKeyTree(StorePath(root, ResizeStoreName), false);
        }

        // The notice is sent once, after every key is gone, so Explorer reloads its menus from the
        // updated registry.
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>指定した全ルートに登録が存在するか。</summary>
    public static bool IsRegistered()
    {
        // All stops at the first root that fails, and any one missing key, such as only the resize
        // store, makes the whole check false. Each key is opened read-only and disposed at the end
        // of the lambda.
        return Roots.All(root =>
        {
            using var parent = Registry.CurrentUser.OpenSubKey(ShellParentPath(root));
            using var store = Registry.CurrentUser.OpenSubKey(StorePath(root, RootStoreName));
            using var convertStore = Registry.CurrentUser.OpenSubKey(StorePath(root, ConvertStoreName));
            using var cropStore = Registry.CurrentUser.OpenSubKey(StorePath(root, CropStoreName));
            using var resizeStore = Registry.CurrentUser.OpenSubKey(StorePath(root, ResizeStoreName));
            return parent != null && store != null && convertStore != null && cropStore != null && resizeStore != null;
        });
    }
}
