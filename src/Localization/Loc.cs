/*
 * Keeps the current interface language in a static code and serves every UI string as a property
 * that picks English or Indonesian text each time it is read. A language switch therefore changes
 * what later reads return, but text already shown changes only if it is read again.
 * SetLanguageFromSettings loads the language from AppSettings without saving. SetLanguage also
 * writes the code back into the settings and saves them. Both normalize the code before use, then
 * set matching .NET cultures on the process defaults and the calling thread. Some strings carry
 * {0} format slots, and some carry \n or \r\n breaks that callers rely on.
 */
using System.Globalization;
using System.Threading;
using Torrerio.Arsip.App.Models;
using Torrerio.Arsip.App.Services;

namespace Torrerio.Arsip.App.Localization;

/// <summary>
/// UI strings for English (<see cref="LangEn"/>) or Indonesian (<see cref="LangId"/>).
/// Active language is stored in <see cref="AppSettings.UiLanguage"/>.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Besides naming Indonesian, this is the starting value of LangCode and the fallback for any
    /// code Normalize does not recognise as English.
    /// </summary>
    public const string LangId = "id";
    /// <summary>
    /// The only code that Normalize maps to English.
    /// </summary>
    public const string LangEn = "en";

    /// <summary>
    /// Starts as Indonesian, so strings read before any settings are applied come out in
    /// Indonesian. The private setter lets only the two Set methods change it, and both pass
    /// through Normalize, so it always holds one of the two constants.
    /// </summary>
    public static string LangCode { get; private set; } = LangId;

    /// <summary>
    /// Every string property below branches on this test. Plain equality is enough here because
    /// LangCode is already normalized to the exact constant "en" or "id".
    /// </summary>
    public static bool IsEnglish => LangCode == LangEn;

    /// <summary>
    /// Applies the stored language without saving anything. For example, UiLanguage "EN" yields
    /// "en", while null, "fr" or "en-US" yields "id".
    /// </summary>
    public static void SetLanguageFromSettings(AppSettings settings)
    {
        // LangCode has to be set before ApplyThreadCulture runs, because that method chooses the
        // culture from IsEnglish.
        LangCode = Normalize(settings.UiLanguage);
        // Without this call, the string properties would switch language while date and number
        // formatting stayed on the previous culture.
        ApplyThreadCulture();
    }

    /// <summary>Sets language, persists to settings and applies culture.</summary>
    public static void SetLanguage(string code, AppSettings settings)
    {
        // The normalized code, not the raw argument, is written to the settings. A caller passing
        // "En" therefore stores "en", and anything unrecognised is stored as "id".
        LangCode = Normalize(code);
        // This changes the caller's settings object in place, so other holders of the same
        // instance see the new language before the save happens.
        settings.UiLanguage = LangCode;
        // Save runs before the culture is applied. If Save throws, LangCode and the settings
        // object are already updated while the thread cultures keep their previous values.
        SettingsService.Save(settings);
        ApplyThreadCulture();
    }

    /// <summary>
    /// Ordinal, case-insensitive, whole-string match against "en". string.Equals returns false for
    /// null, so a missing setting falls back to Indonesian, as does a regional code such as
    /// "en-GB".
    /// </summary>
    private static string Normalize(string? code) =>
        string.Equals(code, LangEn, StringComparison.OrdinalIgnoreCase) ? LangEn : LangId;

    private static void ApplyThreadCulture()
    {
        // Uses a fixed regional culture for each language: en-US for English and id-ID for
        // Indonesian.
        var ci = IsEnglish ? new CultureInfo("en-US") : new CultureInfo("id-ID");
        // The default properties apply to threads that have not set their own culture, such as
        // threads started after this call.
        CultureInfo.DefaultThreadCurrentCulture = ci;
        CultureInfo.DefaultThreadCurrentUICulture = ci;
        // The calling thread is set directly because after an earlier call it has an explicit
        // culture, which the defaults above would not replace.
        Thread.CurrentThread.CurrentCulture = ci;
        Thread.CurrentThread.CurrentUICulture = ci;
    }

    // --- Main menu
    public static string Menu_FileRoot => "_File";
    /// <summary>
    /// Menu_FileRoot above is one literal for both languages. From here on, each label is chosen
    /// from IsEnglish at the moment it is read.
    /// </summary>
    public static string Menu_FileDocuments => IsEnglish ? "Document _management" : "Manajemen _Dokumen";
    public static string Menu_FileTasks => IsEnglish ? "_Task management" : "Manajemen _Tugas";
    public static string Menu_FileExit => IsEnglish ? "E_xit" : "_Keluar";
    public static string Menu_SettingsRoot => IsEnglish ? "_Settings" : "_Pengaturan";
    /// <summary>
    /// Labels like this end with the single ellipsis character "…" rather than three separate dots.
    /// </summary>
    public static string Menu_AppSettings => IsEnglish ? "_Application settings…" : "_Pengaturan…";
    public static string Menu_Account => IsEnglish ? "_Account" : "_Akun";
    public static string Menu_ChangePassword => IsEnglish ? "Change _password…" : "Ubah _password…";
    public static string Menu_Activation => IsEnglish ? "_Activation…" : "_Aktivasi…";

    /// <summary>
    /// The English label marks a letter with an underscore and the Indonesian one has none, so the
    /// two languages differ in that marked letter.
    /// </summary>
    public static string Menu_ChangeVaultPassword => IsEnglish ? "Change vault _password…" : "Ubah password brankas…";
    public static string VaultChangePassword_Title => IsEnglish ? "Change vault password" : "Ubah password brankas";
    /// <summary>
    /// Names the vault.key file literally in both languages, to set the vault encryption password
    /// apart from the application login password.
    /// </summary>
    public static string VaultChangePassword_Intro =>
        IsEnglish
            ? "This is the encryption password for the vault (vault.key), not the application login password."
            : "Ini adalah kata sandi enkripsi brankas (vault.key), bukan kata sandi login aplikasi.";
    public static string VaultChangePassword_Current => IsEnglish ? "Current vault password" : "Kata sandi brankas saat ini";
    public static string VaultChangePassword_New => IsEnglish ? "New vault password" : "Kata sandi brankas baru";
    public static string VaultChangePassword_Confirm => IsEnglish ? "Confirm new password" : "Konfirmasi kata sandi baru";
    public static string VaultChangePassword_Save => IsEnglish ? "Save" : "Simpan";
    public static string VaultChangePassword_Cancel => IsEnglish ? "Cancel" : "Batal";
    /// <summary>
    /// Sentences are kept whole per language rather than built from parts, so word order can differ
    /// between English and Indonesian.
    /// </summary>
    public static string VaultChangePassword_Success =>
        IsEnglish
            ? "Vault password has been updated. Use the new password the next time you open the vault."
            : "Kata sandi brankas telah diubah. Gunakan kata sandi baru saat membuka brankas berikutnya.";
    public static string VaultChangePassword_ErrWrongCurrent =>
        IsEnglish ? "The current vault password is incorrect." : "Kata sandi brankas saat ini salah.";
    public static string VaultChangePassword_ErrNoVault =>
        IsEnglish ? "Vault path is not configured." : "Lokasi brankas belum diatur.";
    /// <summary>
    /// This message and VaultChangePassword_ErrNoVault cover two distinct conditions: no vault path
    /// at all, and a vault without a vault.key file.
    /// </summary>
    public static string VaultChangePassword_ErrNotProtected =>
        IsEnglish
            ? "This vault does not use a separate encryption password (vault.key is missing)."
            : "Brankas ini tidak memakai kata sandi enkripsi terpisah (vault.key tidak ada).";
    /// <summary>
    /// Ends with a colon and no line break. VaultCertificate_ErrExport and the Settings failure
    /// strings end with "\n", so detail appended here would continue on the same line.
    /// </summary>
    public static string VaultChangePassword_ErrSave =>
        IsEnglish ? "Could not save the new vault password:" : "Tidak dapat menyimpan kata sandi brankas baru:";

    public static string Menu_VaultCertificate => IsEnglish ? "Vault _certificate…" : "Sertifikat _brankas…";
    public static string VaultCertificate_Title => IsEnglish ? "Electronic vault certificate" : "Sertifikat elektronik brankas";
    /// <summary>
    /// The em dash and the .rycert extension appear verbatim in both languages.
    /// </summary>
    public static string VaultCertificate_Intro =>
        IsEnglish
            ? "The vault certificate (.rycert) is a backup key file. If you forget your vault password, you can use this file on this PC to reset the password and regain access—without losing your data."
            : "Sertifikat brankas (.rycert) adalah berkas kunci cadangan. Jika Anda lupa kata sandi brankas, berkas ini dipakai di PC ini untuk mengatur ulang sandi dan membuka kembali brankas—tanpa menghapus data.";
    /// <summary>
    /// Describes the two exported files. The text-file pieces further down supply that second
    /// file's wording.
    /// </summary>
    public static string VaultCertificate_Detail =>
        IsEnglish
            ? "Download creates two files: the certificate (.rycert) and a plain text file with your vault password, application login username, and login password. Store both in a safe place. Do not share them."
            : "Unduh menghasilkan dua berkas: sertifikat (.rycert) dan berkas teks berisi kata sandi brankas, nama pengguna login, serta kata sandi login aplikasi. Simpan keduanya di tempat aman. Jangan dibagikan.";
    /// <summary>
    /// Text only; it states a consequence of exporting again but does not itself generate or revoke
    /// any key.
    /// </summary>
    public static string VaultCertificate_ReissueNote =>
        IsEnglish
            ? "Downloading again generates a new recovery key. Any previously exported .rycert file will no longer work."
            : "Mengunduh ulang akan membuat kunci pemulihan baru; berkas .rycert yang lama tidak berlaku lagi.";
    public static string VaultCertificate_Download => IsEnglish ? "Download certificate (.rycert)" : "Unduh sertifikat (.rycert)";
    public static string VaultCertificate_SaveDialogTitle =>
        IsEnglish ? "Save vault recovery certificate" : "Simpan sertifikat pemulihan brankas";
    /// <summary>
    /// Phrased as a yes/no question ending in "Continue?", for use as a confirmation prompt before
    /// a new certificate replaces the old one.
    /// </summary>
    public static string VaultCertificate_ConfirmReplace =>
        IsEnglish
            ? "A recovery certificate was already configured. Exporting a new file will replace the previous recovery key. Continue?"
            : "Sertifikat pemulihan sudah pernah diatur. Mengekspor berkas baru akan mengganti kunci pemulihan lama. Lanjutkan?";
    /// <summary>
    /// The "\n\n" puts a blank line between the success sentence and the safekeeping reminder.
    /// </summary>
    public static string VaultCertificate_Success =>
        IsEnglish
            ? "Certificate and password text file saved successfully.\n\nKeep both files in a safe place."
            : "Sertifikat dan berkas teks kata sandi berhasil disimpan.\n\nSimpan kedua berkas di tempat yang aman.";

    /// <summary>Shown in the text file when login credentials could not be included.</summary>
    public static string VaultCertificate_TxtPlaceholder =>
        IsEnglish
            ? "(not available in this session — open the vault and log in to the app again, then export.)"
            : "(tidak tersedia di sesi ini — buka brankas dan login aplikasi lagi, lalu unduh.)";

    /// <summary>
    /// This header, the username label, the Mid label and the footer are laid out to be joined in
    /// order with values between them. For example, header + vault password + username label +
    /// username + Mid + login password + footer. The header ends with a label and one "\r\n" so the
    /// vault password starts on the next line.
    /// </summary>
    public static string VaultCertificate_TxtFileHeader =>
        IsEnglish
            ? "Torrerio Arsip — password backup (CONFIDENTIAL)\r\n========================================\r\n\r\nVault password:\r\n"
            : "Torrerio Arsip — cadangan kata sandi (RAHASIA)\r\n========================================\r\n\r\nKata sandi brankas:\r\n";

    /// <summary>
    /// Starts with two "\r\n" pairs: the first ends the vault password's line and the second leaves
    /// a blank line before this label.
    /// </summary>
    public static string VaultCertificate_TxtFileLoginUsernameLabel =>
        IsEnglish ? "\r\n\r\nApplication login username:\r\n" : "\r\n\r\nNama pengguna login aplikasi:\r\n";

    /// <summary>
    /// Follows the same pattern: two breaks close the username value, and a trailing break puts the
    /// login password on its own line.
    /// </summary>
    public static string VaultCertificate_TxtFileMid =>
        IsEnglish ? "\r\n\r\nApplication login password:\r\n" : "\r\n\r\nKata sandi login aplikasi:\r\n";

    /// <summary>
    /// Starts with two breaks after the login password and ends without a break, so the joined text
    /// has no trailing newline.
    /// </summary>
    public static string VaultCertificate_TxtFileFooter =>
        IsEnglish ? "\r\n\r\nKeep this file together with the .rycert file. Do not share." : "\r\n\r\nSimpan berkas ini bersama berkas .rycert. Jangan dibagikan.";
    /// <summary>
    /// Covers the case where no protected vault is available. VaultCertificate_ErrNotUnlocked below
    /// covers a vault that exists but is not open in this session.
    /// </summary>
    public static string VaultCertificate_ErrNoVault =>
        IsEnglish
            ? "Configure a protected vault and unlock it before exporting a certificate."
            : "Atur brankas terproteksi dan buka brankas terlebih dahulu sebelum mengekspor sertifikat.";
    public static string VaultCertificate_ErrNotUnlocked =>
        IsEnglish
            ? "The vault must be unlocked in this session. Open the vault from the login screen first."
            : "Brankas harus terbuka di sesi ini. Buka brankas dari layar login terlebih dahulu.";
    /// <summary>
    /// Ends with "\n" so the appended detail starts on its own line.
    /// </summary>
    public static string VaultCertificate_ErrExport =>
        IsEnglish ? "Could not save the certificate:\n" : "Gagal menyimpan sertifikat:\n";

    public static string Menu_HelpRoot => IsEnglish ? "_Help" : "_Bantuan";
    public static string Menu_About => IsEnglish ? "_About…" : "_Tentang…";

    // --- Document dashboard search
    public static string DocDashboard_SearchLabel => IsEnglish ? "Search" : "Cari";

    /// <summary>
    /// The two-character figure is only wording here; nothing in this class enforces that
    /// threshold.
    /// </summary>
    public static string DocDashboard_SearchPlaceholder =>
        IsEnglish
            ? "Filter cards, or type 2+ characters to search folders and files in the vault…"
            : "Filter kartu, atau ketik min. 2 huruf untuk cari folder & berkas di vault…";

    /// <summary>
    /// Section headings for the vault search results, with folders and files listed under separate
    /// headings.
    /// </summary>
    public static string DocDashboard_SearchSectionFolders => IsEnglish ? "Folders" : "Folder";
    public static string DocDashboard_SearchSectionFiles => IsEnglish ? "Files" : "Berkas";

    public static string DocDashboard_SearchNoResults =>
        IsEnglish ? "No matching folders or files in the vault." : "Tidak ada folder atau berkas yang cocok di vault.";

    /// <summary>
    /// Lists the searchable aspects of the task page in the same order in both languages.
    /// </summary>
    public static string TugasPage_SearchPlaceholder =>
        IsEnglish ? "Filter by title, description, type, time…" : "Filter judul, deskripsi, jenis, waktu…";

    // --- About window
    public static string About_WindowTitle => IsEnglish ? "About" : "Tentang";

    /// <summary>
    /// Contains a {0} slot meant for string.Format with the version text. Without formatting, the
    /// braces would show literally.
    /// </summary>
    public static string About_VersionLine =>
        IsEnglish ? "Version {0}" : "Versi {0}";

    public static string About_Body =>
        IsEnglish
            ? "This application was created by Torrerio Digital.\n\nTorrerio Arsip is part of the CalteTo accounting suite."
            : "Aplikasi ini dibuat oleh Torrerio Digital.\n\nTorrerio Arsip merupakan bagian dari aplikasi akuntansi CalteTo.";

    /// <summary>
    /// Even the single-word OK button is localized, so every dialog label follows LangCode.
    /// </summary>
    public static string About_Ok => IsEnglish ? "OK" : "Oke";

    // --- Activation
    public static string Activation_Title => IsEnglish ? "Activation" : "Aktivasi";

    /// <summary>
    /// A long instruction kept as one string per language, so any wrapping is left to the control
    /// that displays it.
    /// </summary>
    public static string Activation_Intro =>
        IsEnglish
            ? "Enter the registration code for this PC. Share the machine ID with your vendor to obtain a code. If already activated, you can enter another valid code and click Activate to refresh."
            : "Masukkan kode registrasi untuk PC ini. Bagikan ID mesin ke penerbit untuk mendapatkan kode. Jika sudah teraktifkan, Anda dapat memasukkan kode valid lain dan klik Aktifkan untuk memperbarui.";

    public static string Activation_MachineIdLabel => IsEnglish ? "Machine ID" : "ID mesin";
    public static string Activation_CopyMachineId => IsEnglish ? "Copy" : "Salin";
    public static string Activation_CodeLabel => IsEnglish ? "Registration code" : "Kode registrasi";
    public static string Activation_Activate => IsEnglish ? "Activate" : "Aktifkan";
    public static string Activation_Close => IsEnglish ? "Close" : "Tutup";
    public static string Activation_AlreadyActivated =>
        IsEnglish ? "This installation is already activated." : "Instalasi ini sudah diaktifkan.";

    /// <summary>
    /// Contains a {0} slot for the activation time. A date placed there is formatted by the current
    /// culture set in ApplyThreadCulture.
    /// </summary>
    public static string Activation_ActivatedAt =>
        IsEnglish ? "Activated: {0}" : "Diaktifkan: {0}";

    public static string Activation_ErrInvalid =>
        IsEnglish ? "The registration code is not valid for this machine." : "Kode registrasi tidak valid untuk mesin ini.";

    public static string Activation_ErrEmpty =>
        IsEnglish ? "Enter a registration code." : "Masukkan kode registrasi.";

    public static string Activation_Success =>
        IsEnglish ? "Activation completed successfully." : "Aktivasi berhasil.";

    /// <summary>
    /// Uses the word "trial" untranslated in the Indonesian text as well.
    /// </summary>
    public static string Activation_RemoveActivation =>
        IsEnglish ? "Remove activation (return to trial)" : "Hapus aktivasi (kembali ke trial)";

    public static string Activation_RemoveConfirm =>
        IsEnglish
            ? "Remove activation and return to trial mode? You can activate again later with a valid code."
            : "Hapus aktivasi dan kembali ke mode trial? Anda dapat mengaktifkan lagi nanti dengan kode yang valid.";

    public static string Activation_RemoveSuccess =>
        IsEnglish ? "Activation has been removed. The app is now in trial mode." : "Aktivasi telah dihapus. Aplikasi dalam mode trial.";

    /// <summary>
    /// This message and Activation_CopyFail form the pair of outcomes reported after a clipboard
    /// copy attempt.
    /// </summary>
    public static string Activation_CopyOk =>
        IsEnglish ? "Machine ID copied to the clipboard." : "ID mesin disalin ke papan klip.";

    public static string Activation_CopyFail =>
        IsEnglish ? "Could not copy to the clipboard." : "Tidak dapat menyalin ke papan klip.";

    // --- Change password
    public static string ChangePassword_Title => IsEnglish ? "Change password" : "Ubah password";
    public static string ChangePassword_UsernameLabel => IsEnglish ? "Username" : "Nama pengguna";
    /// <summary>
    /// Together with ChangePassword_ErrPasswordPartial and ChangeAccount_NoChanges, this describes
    /// a form where the new password is optional but must be given in both fields or in neither.
    /// </summary>
    public static string ChangePassword_NewOptionalHint =>
        IsEnglish ? "Leave blank if you are not changing the password." : "Kosongkan jika tidak mengubah kata sandi.";
    public static string ChangePassword_Current => IsEnglish ? "Current password" : "Kata sandi saat ini";
    public static string ChangePassword_New => IsEnglish ? "New password" : "Kata sandi baru";
    public static string ChangePassword_Confirm => IsEnglish ? "Confirm new password" : "Konfirmasi kata sandi baru";
    public static string ChangePassword_Save => IsEnglish ? "Save" : "Simpan";
    public static string ChangePassword_Cancel => IsEnglish ? "Cancel" : "Batal";

    public static string ChangePassword_ErrCurrent =>
        IsEnglish ? "Current password is incorrect." : "Kata sandi saat ini salah.";

    /// <summary>
    /// The minimum of 4 characters is only stated in this text; the check itself is made elsewhere.
    /// </summary>
    public static string ChangePassword_ErrLength =>
        IsEnglish ? "New password must be at least 4 characters." : "Kata sandi baru minimal 4 karakter.";

    public static string ChangePassword_ErrMatch =>
        IsEnglish ? "Confirmation does not match the new password." : "Konfirmasi tidak sama dengan kata sandi baru.";

    public static string ChangePassword_ErrPasswordPartial =>
        IsEnglish
            ? "Fill both new password fields, or leave both empty if you are not changing the password."
            : "Isi kedua kolom kata sandi baru, atau kosongkan keduanya jika tidak mengubah kata sandi.";

    public static string ChangeUsername_ErrEmpty =>
        IsEnglish ? "Enter a username." : "Masukkan nama pengguna.";

    /// <summary>
    /// The maximum of 64 characters is likewise only stated in this text.
    /// </summary>
    public static string ChangeUsername_ErrLength =>
        IsEnglish ? "Username must be at most 64 characters." : "Nama pengguna paling banyak 64 karakter.";

    public static string ChangeAccount_NoChanges =>
        IsEnglish
            ? "No changes. Enter a new username or a new password."
            : "Tidak ada perubahan. Masukkan nama pengguna baru atau kata sandi baru.";

    /// <summary>
    /// This message covers a password change, while ChangeAccount_Success covers an account update
    /// in general.
    /// </summary>
    public static string ChangePassword_Success =>
        IsEnglish ? "Password has been changed." : "Kata sandi telah diubah.";

    public static string ChangeAccount_Success =>
        IsEnglish ? "Account has been updated." : "Akun telah diperbarui.";

    // --- Login
    public static string Login_ErrInvalid =>
        IsEnglish ? "Invalid username or password." : "Nama pengguna atau kata sandi salah.";

    /// <summary>
    /// The recovery strings describe resetting the application login password with the same .rycert
    /// file used for vault recovery.
    /// </summary>
    public static string LoginRecovery_WindowTitle =>
        IsEnglish ? "Recover application login" : "Pulihkan login aplikasi";

    public static string LoginRecovery_Intro =>
        IsEnglish
            ? "If you forgot your application login password, select your vault certificate (.rycert). It proves you own this vault so you can set a new login password."
            : "Jika Anda lupa kata sandi login aplikasi, pilih sertifikat brankas (.rycert). Sertifikat membuktikan kepemilikan brankas Anda sehingga Anda dapat mengatur kata sandi login baru.";

    public static string LoginRecovery_BrowseLabel =>
        IsEnglish ? "Vault certificate (.rycert)" : "Sertifikat brankas (.rycert)";

    public static string LoginRecovery_BrowseButton => IsEnglish ? "Browse…" : "Cari berkas…";

    public static string LoginRecovery_NoFileYet =>
        IsEnglish ? "No file selected." : "Belum ada berkas dipilih.";

    public static string LoginRecovery_PanelTitle =>
        IsEnglish ? "New application login password" : "Kata sandi login aplikasi baru";

    public static string LoginRecovery_Submit => IsEnglish ? "Save new password" : "Simpan kata sandi baru";

    public static string LoginRecovery_Cancel => IsEnglish ? "Cancel" : "Batal";

    /// <summary>
    /// Three separate failures are distinguished: the file is not a certificate, the certificate
    /// does not match this vault, and the vault could not be unlocked with it.
    /// </summary>
    public static string LoginRecovery_ErrInvalidCert =>
        IsEnglish
            ? "This file is not a valid Torrerio vault certificate."
            : "Berkas ini bukan sertifikat brankas Torrerio yang valid.";

    public static string LoginRecovery_ErrVaultMismatch =>
        IsEnglish
            ? "The certificate does not match this vault, or vault recovery is not configured."
            : "Sertifikat tidak cocok dengan brankas ini, atau pemulihan brankas belum diatur.";

    public static string LoginRecovery_ErrVaultNotUnlocked =>
        IsEnglish
            ? "The vault could not be unlocked with this certificate."
            : "Brankas tidak dapat dibuka dengan sertifikat ini.";

    public static string LoginRecovery_Success =>
        IsEnglish
            ? "Your application login password has been updated. Sign in with the new password."
            : "Kata sandi login aplikasi telah diubah. Masuk dengan kata sandi baru.";

    /// <summary>
    /// A long link text and a short form (LoginRecovery_ForgotPasswordShort) exist for the same
    /// action.
    /// </summary>
    public static string LoginRecovery_LinkOnLoginPage =>
        IsEnglish
            ? "Forgot login password? Recover with certificate (.rycert)"
            : "Lupa kata sandi login? Pulihkan dengan sertifikat (.rycert)";

    public static string LoginRecovery_ForgotPasswordShort =>
        IsEnglish ? "Forgot login password?" : "Lupa kata sandi login?";

    // --- Settings (vault)
    public static string Settings_Title => IsEnglish ? "Settings" : "Pengaturan";
    /// <summary>
    /// Only this label is localized; each language option below keeps a fixed name.
    /// </summary>
    public static string Settings_LanguageLabel => IsEnglish ? "Interface language" : "Bahasa antarmuka";
    /// <summary>
    /// Always "Bahasa Indonesia", so each language is named in its own language whatever the
    /// current UI language is.
    /// </summary>
    public static string Settings_LanguageId => "Bahasa Indonesia";
    public static string Settings_LanguageEn => "English";

    /// <summary>
    /// States that changing the vault location copies no data, and that default category folders
    /// are created only where missing.
    /// </summary>
    public static string Settings_VaultIntro =>
        IsEnglish
            ? "The vault folder stores vault.db and the files subfolder. When you change the location, previous vault data is not copied. Default category folders are created in the new location only if they do not already exist (safe when switching back to an older path)."
            : "Folder vault menyimpan vault.db dan subfolder files. Saat mengubah lokasi, data vault lama tidak disalin. Folder kategori bawaan dibuat di lokasi baru hanya jika belum ada (aman jika Anda kembali ke folder lama).";

    public static string Settings_VaultCurrentLabel =>
        IsEnglish ? "Current vault folder" : "Folder vault saat ini";

    public static string Settings_Browse => IsEnglish ? "Browse…" : "Jelajah…";
    public static string Settings_Cancel => IsEnglish ? "Cancel" : "Batal";
    public static string Settings_Save => IsEnglish ? "Save" : "Simpan";

    public static string Settings_FolderDialogTitle =>
        IsEnglish ? "Select new vault folder" : "Pilih folder vault baru";

    public static string Settings_PickTargetFolder =>
        IsEnglish ? "Choose a destination folder." : "Pilih folder tujuan.";

    /// <summary>
    /// Ends with "\n" so the appended reason starts on a new line.
    /// </summary>
    public static string Settings_CannotWrite =>
        IsEnglish ? "Cannot write to the destination folder:\n" : "Tidak dapat menulis ke folder tujuan:\n";

    /// <summary>
    /// Phrased as a confirmation question for a destination folder that already contains files.
    /// </summary>
    public static string Settings_TargetNotEmpty =>
        IsEnglish
            ? "The destination folder is not empty. Existing files will not be removed. Vault data from the previous location will not be copied here. Continue?"
            : "Folder tujuan tidak kosong. Berkas yang ada tidak akan dihapus. Data vault dari lokasi sebelumnya tidak disalin ke sini. Lanjutkan?";

    public static string Settings_Confirm => IsEnglish ? "Confirm" : "Konfirmasi";

    public static string Settings_VaultLocationOk =>
        IsEnglish
            ? "Vault location updated. Default category folders were created if missing. Previous vault data was not copied—choose the old folder again in settings to use that data."
            : "Lokasi vault diperbarui. Folder kategori bawaan dibuat jika belum ada. Data vault lama tidak disalin—pilih lagi folder lama di pengaturan jika ingin memakai data itu.";

    public static string Settings_VaultLocationFail =>
        IsEnglish ? "Failed to update vault location:\n" : "Gagal memperbarui lokasi vault:\n";

    /// <summary>
    /// Names the default credentials admin / admin in both languages.
    /// </summary>
    public static string Settings_FactoryResetIntro =>
        IsEnglish
            ? "Reset to defaults: login admin / admin, activation cleared, vault folder set to the recommended default. Your documents, vault.db, and files subfolder are never deleted (that would be unsafe)."
            : "Reset ke default: login admin / admin, aktivasi dihapus, folder vault dipindah ke lokasi bawaan. Dokumen, vault.db, dan folder files tidak pernah dihapus oleh fitur ini (menghapus itu fatal).";

    public static string Settings_FactoryResetButton =>
        IsEnglish ? "Reset to defaults…" : "Reset ke default…";

    public static string Settings_FactoryResetConfirm1 =>
        IsEnglish
            ? "Apply default login and vault folder? Your previous vault folder is left unchanged on disk—no documents or database files are removed."
            : "Terapkan login default dan folder vault bawaan? Folder vault lama tidak diubah di disk—tidak ada dokumen atau database yang dihapus.";

    /// <summary>
    /// The default credentials appear in «» guillemets in both languages.
    /// </summary>
    public static string Settings_FactoryResetOk =>
        IsEnglish
            ? "Done. Log in with «admin» / «admin». The app now uses the default vault folder; nothing was deleted from your old vault folder."
            : "Selesai. Masuk dengan «admin» / «admin». Aplikasi memakai folder vault bawaan; tidak ada yang dihapus dari folder vault lama.";

    public static string Settings_FactoryResetFail =>
        IsEnglish ? "Reset to defaults failed:\n" : "Reset ke default gagal:\n";

    /// <summary>
    /// The application name is the same literal in both languages.
    /// </summary>
    public static string Msg_AppName => "Torrerio Arsip";

    // --- Trial vs activated
    public static string Trial_Title => IsEnglish ? "Trial version" : "Versi trial";

    /// <summary>
    /// Names the menu path Account → Activation in each language's own words, matching Menu_Account
    /// and Menu_Activation.
    /// </summary>
    public static string Trial_FeatureRequiresActivation =>
        IsEnglish
            ? "This feature is not available in the trial version. To open files in the default app, import files, or sync from disk, activate Torrerio Arsip from the menu Account → Activation."
            : "Fitur ini tidak tersedia di versi trial. Untuk membuka berkas dengan aplikasi bawaan, mengimpor berkas, atau sinkron dari disk, lakukan aktivasi lewat menu Akun → Aktivasi.";

    public static string Trial_DashboardBannerTitle =>
        IsEnglish ? "Trial version" : "Versi trial";

    /// <summary>
    /// Spelled out in full for the dashboard banner. Trial_TooltipToolbarDisabled is the short form
    /// of the same restriction.
    /// </summary>
    public static string Trial_DashboardBannerDetail =>
        IsEnglish
            ? "You are using Torrerio Arsip without activation. Document actions (import, open, move, delete, …) are disabled until you activate from Account → Activation."
            : "Anda memakai Torrerio Arsip tanpa aktivasi. Aksi dokumen (impor, buka, pindah, hapus, …) dinonaktifkan sampai Anda mengaktifkan lewat menu Akun → Aktivasi.";

    public static string Trial_TooltipToolbarDisabled =>
        IsEnglish
            ? "Requires activation (Account → Activation)."
            : "Memerlukan aktivasi (Akun → Aktivasi).";

    /// <summary>
    /// The window title adds a trial marker after the app name, with a different suffix in each
    /// language.
    /// </summary>
    public static string MainWindow_TitleTrial =>
        IsEnglish ? "Torrerio Arsip (Trial)" : "Torrerio Arsip (Versi trial)";

    public static string ExitLock_NotificationTitle =>
        IsEnglish ? "Vault locked" : "Brankas terkunci";

    /// <summary>
    /// Uses "\n\n" to separate the result sentence from the note on NTFS protection.
    /// </summary>
    public static string ExitLock_NotificationDetail =>
        IsEnglish
            ? "The vault folder has been locked again successfully.\n\nNTFS protection is applied to help keep your data safe."
            : "Folder brankas telah berhasil dikunci kembali.\n\nProteksi NTFS diterapkan untuk membantu melindungi data Anda.";
}
