/*
 * Holds the settings for one scanner firmware update and the version values built from them.
 * Assigning PathName splits the firmware file name into a model name and a version.
 * ReadSettingFile then uses that model name to download a tab-separated settings file through
 * usscFtp and copy each recognised key into the matching field. Clear restores the defaults that
 * the settings file overrides, so PathName must be set before ReadSettingFile, and
 * AdjustProgressRatio belongs after both. CVersion parses and compares letter-prefixed versions,
 * CVersionEx keeps their source text, and ComparerVersion orders them with nulls first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Calvelin.Scaner.SS
{
    public class bvcProperty
    {
        /// <summary>
        /// Replaced on every PathName assignment, because CVersion.TryParse always writes a new
        /// object through its out parameter, even when the parse fails.
        /// </summary>
        private CVersion Version = new CVersion();


        #region [Initiallize]
        /// <summary>
        /// Assigning "" to PathName runs AnalyzeFileName on an empty name: the single empty token
        /// leaves the model name "" and the version 0.0.0.
        /// </summary>
        public bvcProperty()
        {
            this.FirmwarePathName = "";
            this.RawModelName = "";
            this.PathName = "";
            this.HandshakeSize = 0;
            this.ResistrationKey = null;
            Clear();
        }
        /// <summary>
        /// Resets only the values a settings file can overwrite, plus the key; PathName, the parsed
        /// model name, Version, HandshakeSize and bManualMode are left as they are. The default
        /// progress shares add up to 100 (10+5+15+60+10).
        /// </summary>
        internal void Clear()
        {
            this.ResistrationKey = null;
            this.szConnect = "Connect the scanner to the PC. Turn it on.";
            this.szComplete = "Finished updating firmware.\nPlease turn off the scanner and remove the cable.";
            this.szRecovery = "Turn on the scanner by writing firmware mode, when you try to update fimware.";
            this.szNotice = "WARNING\n* Please don't remove the power cable while updating the firmware.";
            // Overwritten by the "BcvupVersion" key, which is parsed as dot-separated text.
            this.RequiredVersion = new CVersion(0, 0, 0);
            this.CommandPgl = "1000000000000000000";
            this.BpsInitial = 1;
            this.BpsPrimary = 5;
            this.HalfDuplex = false;
            this.remoteModelName = "";
            this.bootModelName = "";
            this.FixBaudrate = false;
            this.TimeoutReboot = 10000;
            this.TimeoutAck = 3000;
            this.TimeoutErase = 30000;
            this.TimeoutChecksum = 30000;
            this.MaskCom1 = false;
            this.VisibleBaudrate = false;
            this.MinBaudrate = 1;
            this.MaxBaudrate = 5;
            this.DispMinorVersion = true;
            this.IntervalBaudrate = 10;
            this.PaymantUpdate = false;
            this.szEofSignature = "";
            this.b_BigEndian = true;
            this.szExtOfFirm = ".scn";
            // The settings keys "FooterSize", "ModelName" and "Versionn" overwrite these three
            // values.
            this.FooterSize = 65536;
            this.ModelNameInFooter = 40;
            this.VersionInFooter = 22;
            this.b_WriteBootByBin = false;
            this.ProgressFtp = 10;
            this.ProgressConnect = 5;
            this.ProgressErase = 15;
            this.ProgressWrite = 60;
            this.ProgressCheck = 10;
        }


        internal String ResistrationKey;
        private String FirmwarePathName;
        /// <summary>
        /// The setter stores the path and then parses it, so ModelName, RemoteModelName,
        /// BootModelName and the version always follow the latest assignment.
        /// </summary>
        internal String PathName
        {
            set
            {
                this.FirmwarePathName = value;
                this.AnalyzeFileName(this.PathName);
            }
            get
            {
                return this.FirmwarePathName;
            }
        }
        internal String szConnect; 
        internal String szComplete;
        internal String szRecovery;
        internal String szNotice;

        internal CVersion RequiredVersion;
        internal String CommandPgl; 
        internal int BpsInitial; 
        internal int BpsPrimary; 
        /// <summary>
        /// Read-only view of BpsInitial, while PrimaryBaudrate below reads and writes BpsPrimary
        /// directly.
        /// </summary>
        internal int InitializedBaudrate  
        {
            get {
                return this.BpsInitial;
            }
        }
        internal int PrimaryBaudrate
        {
            get
            {
                return this.BpsPrimary;
            }
            set
            {
                this.BpsPrimary = value;
            }
        }
        internal int HandshakeSize { get; set; }
        internal int TimeoutAck;
        internal int TimeoutErase;
        internal int TimeoutChecksum;
        internal int TimeoutReboot;
        internal bool HalfDuplex;
        internal String remoteModelName;
        internal String bootModelName;
        internal bool FixBaudrate;
        internal bool MaskCom1;
        internal bool VisibleBaudrate;
        internal int MaxBaudrate;
        internal int MinBaudrate;
        internal int IntervalBaudrate;
        internal bool DispMinorVersion;
        internal bool PaymantUpdate;
        internal String szEofSignature;
        internal String szExtOfFirm;
        internal bool b_BigEndian;
        internal int FooterSize;

        internal int ModelNameInFooter;
        internal int VersionInFooter;
        internal bool b_WriteBootByBin;
        internal int ProgressFtp;
        internal int ProgressConnect;
        internal int ProgressErase;
        internal int ProgressWrite;
        internal int ProgressCheck;

        /// <summary>
        /// Takes the second space-separated token as the size. "HS 512" gives 512, while "HS", "HS
        /// abc" and "HS  512" (two spaces, so tokens[1] is empty) all give 0.
        /// </summary>
        internal void SetHandshakeSize(String s)
        {
            this.HandshakeSize = 0;
            String[] tokens = s.Split(' ');
            int size;
            if ( tokens.Length >= 2 && int.TryParse(tokens[1],out size))
                this.HandshakeSize = size;
        }


        /// <summary>
        /// In manual mode the FTP share is split in quarters among the other four steps. Write then
        /// absorbs whatever is needed to bring the total to 100. With the defaults in manual mode,
        /// ftp_add is 10/4 = 2, giving 0+7+17+62+12 = 98, so Write becomes 64. A second call
        /// changes nothing, because ProgressFtp is already 0.
        /// </summary>
        internal void AdjustProgressRatio()
        {
            if ( this.bManualMode )
            {
                int ftp_add = this.ProgressFtp / 4;
                this.ProgressFtp = 0;
                this.ProgressConnect += ftp_add;
                this.ProgressErase += ftp_add;
                this.ProgressWrite += ftp_add;
                this.ProgressCheck += ftp_add;
            }
            int sum_progress = this.ProgressFtp + this.ProgressConnect + this.ProgressErase + this.ProgressWrite + this.ProgressCheck;
            int progress_remain = 100 - sum_progress;
            this.ProgressWrite += progress_remain;
            // When the other shares alone exceed 100, Write is clamped to 0 and the total stays
            // above 100.
            if (this.ProgressWrite < 0)
                this.ProgressWrite = 0;
        }


        #endregion
        #region [Firmware]
        internal bool bManualMode { get; set; }

        /// <summary>
        /// True only after a settings file has supplied an "EOF" line with this text, matched
        /// without regard to case; Clear resets it to false.
        /// </summary>
        internal bool bExistedSetting { get { return this.szEofSignature.ToUpper() == "END OF BCVUP SETTING FILE"; } }


        /// <summary>
        /// Checks the extension without regard to case, so ".BIN" counts; a ".bin" file is both
        /// scrambled and binary.
        /// </summary>
        internal bool bScramble { 
            get {
                String ext = Path.GetExtension(this.PathName);
                ext = ext.ToLower();
                return ext == ".scn" || ext == ".bin";
            }
        }

        internal bool bBinaryMode
        {
            get
            {
                String ext = Path.GetExtension(this.PathName);
                ext = ext.ToLower();
                return ext == ".bin";
            }
        }

        private String RawModelName;
        internal String ModelName { 
            get {
                return this.RawModelName;
            }
        }
        /// <summary>
        /// Falls back to the model name parsed from the file name when the settings file gave no
        /// "ResMdl" value; BootModelName does the same with "ResBMdl".
        /// </summary>
        internal String RemoteModelName { 
            get 
            {
                if (!String.IsNullOrEmpty(remoteModelName))
                    return remoteModelName;
                return this.RawModelName;
            }
        }
        internal String BootModelName { 
            get 
            {
                if (!String.IsNullOrEmpty(bootModelName))
                    return bootModelName;
                return this.RawModelName;
            }
        }
        /// <summary>
        /// DispMinorVersion only matters for three-part versions; two-part versions never show a
        /// minor part.
        /// </summary>
        internal String VersionName
        {
            get
            {
                return this.Version.ToString(this.DispMinorVersion);
            }
        }
        internal CVersion SelectedVersion
        {
            get
            {
                return this.Version;
            }
        }

        /// <summary>
        /// Tokens before the first one shaped like a letter followed by one or two digits form the
        /// model name. That token and everything after it form the version. For example,
        /// "AB_CD_V1_05_02.scn" gives the model "AB_CD" and the version "V1_05_02", that is 1, 5,
        /// 2. A leading token such as "X5" starts the version at once and leaves the model name
        /// empty.
        /// </summary>
        private void AnalyzeFileName(String FileName)
        {
            String FileNameWithoutExt = Path.GetFileNameWithoutExtension(FileName);
            String[] tokens = FileNameWithoutExt.Split('_');
            bool bVersionParsingDone = false;
            StringBuilder sbVersion = new StringBuilder();
            this.RawModelName = "";

            foreach ( String token in tokens)
            {
                // Once a version token is found the flag never resets, so every later token goes
                // to the version, whatever its shape.
                if ( ! bVersionParsingDone)
                {
                    if (token.Length == 2)
                    {
                        bVersionParsingDone = Char.IsLetter(token[0]) && Char.IsDigit(token[1]);
                    }
                    if (token.Length == 3)
                    {
                        bVersionParsingDone = Char.IsLetter(token[0]) && Char.IsDigit(token[1]) && Char.IsDigit(token[2]);
                    }
                }
                if ( !bVersionParsingDone)
                    this.RawModelName += "_" + token;
                else
                    sbVersion.Append(token + "_");
            }
            // Each model token was added with a leading '_', so trimming removes the one before
            // the first token.
            this.RawModelName=this.RawModelName.TrimStart('_');
            String szVersion = sbVersion.ToString();
            // Without a version token, szVersion is empty and the parse yields 0.0.0.
            CVersion.TryParse(szVersion.TrimEnd('_'), out this.Version);
        }
        #endregion
        #region [Read ini file]
        /// <summary>
        /// Builds the download name from ModelName, so PathName must already be set. Extensions
        /// that are not scrambled fetch the "_raw" variant, but the local copy is always named
        /// ".bcvup".
        /// </summary>
        internal void ReadSettingFile()
        {
            String Destination;
            String Source;
            String TempDir;
            TempDir = Path.GetTempPath();
            TempDir = TempDir + "\\Calvelin__BUVUP";
            Destination = TempDir + "\\" + this.ModelName + ".bcvup";
            Source = this.ModelName + ".bcvup";
            if (!this.bScramble)
                Source = this.ModelName + ".bcvup_raw";
            this.ReadSettingFileCore(Destination, Source);
        }
        /// <summary>
        /// Uses the given model and always fetches the scrambled ".bcvup" name, whatever the
        /// firmware extension is.
        /// </summary>
        internal void ReadSettingFile(String szModelName)
        {
            String Destination;
            String Source;
            String TempDir;
            TempDir = Path.GetTempPath();
            TempDir = TempDir + "\\Calvelin__BUVUP";
            Destination = TempDir + "\\" + szModelName + ".bcvup";
            Source = szModelName + ".bcvup";
            this.ReadSettingFileCore(Destination, Source);
        }
        /// <summary>
        /// Each line is offered to every Analyze call, and only the one whose key matches the first
        /// tab token writes its field. Keys that never appear keep their current values. Any
        /// exception during the download or the read is swallowed, leaving whatever was read up to
        /// that point; bExistedSetting tells whether the "EOF" line was reached.
        /// </summary>
        internal void ReadSettingFileCore(String Destination, String Source)
        {
            Cursor OldCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;

            StreamReader sr = null;
            try
            {
                usscFtp ftp = new usscFtp();
                ftp.Download(Source, Destination, null, null);

                sr = new StreamReader(Destination);
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Only the first two tab-separated tokens are used, and lines with fewer than
                    // two are ignored.
                    String[] Tokens = line.Split('\t');

                    // Keys must match exactly, including case and spelling, for example "Versionn"
                    // and "PaymantUpdate".
                    this.Analyze(Tokens, "BcvupVersion", ref this.RequiredVersion);
                    this.Analyze(Tokens, "CommandPgl", ref this.CommandPgl);
                    this.Analyze(Tokens, "BpsInitial", ref this.BpsInitial);
                    this.Analyze(Tokens, "BpsPrimary", ref this.BpsPrimary);
                    this.Analyze(Tokens, "HalfDuplex", ref this.HalfDuplex);
                    this.Analyze(Tokens, "TimeoutErase", ref this.TimeoutErase);
                    this.Analyze(Tokens, "TimeoutChecksum", ref this.TimeoutChecksum);
                    this.Analyze(Tokens, "TimeoutReboot", ref this.TimeoutReboot);
                    this.Analyze(Tokens, "ResMdl", ref this.remoteModelName);
                    this.Analyze(Tokens, "ResBMdl", ref this.bootModelName);
                    this.Analyze(Tokens, "FixBaudrate", ref this.FixBaudrate);
                    this.Analyze(Tokens, "MaskCom1", ref this.MaskCom1);
                    this.Analyze(Tokens, "VisibleBaudrate", ref this.VisibleBaudrate);
                    this.Analyze(Tokens, "MinBaudrate", ref this.MinBaudrate);
                    this.Analyze(Tokens, "MaxBaudrate", ref this.MaxBaudrate);
                    this.Analyze(Tokens, "IntervalBaudrate", ref this.IntervalBaudrate);
                    this.Analyze(Tokens, "DispMinorVersion", ref this.DispMinorVersion);
                    this.Analyze(Tokens, "PaymantUpdate", ref this.PaymantUpdate);
                    this.Analyze(Tokens, "ProgressFtp", ref this.ProgressFtp);
                    this.Analyze(Tokens, "ProgressConnect", ref this.ProgressConnect);
                    this.Analyze(Tokens, "ProgressErase", ref this.ProgressErase);
                    this.Analyze(Tokens, "ProgressWrite", ref this.ProgressWrite);
                    this.Analyze(Tokens, "ProgressCheck", ref this.ProgressCheck);

                    this.Analyze(Tokens, "MessageConnect", ref this.szConnect);
                    this.Analyze(Tokens, "MessageComplete", ref this.szComplete);
                    this.Analyze(Tokens, "MessageRecovery", ref this.szRecovery);
                    this.Analyze(Tokens, "MessageNotice", ref this.szNotice);
                    this.Analyze(Tokens, "EOF", ref this.szEofSignature);
                    this.Analyze(Tokens, "BigEndian", ref this.b_BigEndian);
                    this.Analyze(Tokens, "FooterSize", ref this.FooterSize);
                    this.Analyze(Tokens, "ModelName", ref this.ModelNameInFooter);
                    this.Analyze(Tokens, "Versionn", ref this.VersionInFooter);
                    this.Analyze(Tokens, "EnableWriteBootByBin", ref this.b_WriteBootByBin);
                    this.Analyze(Tokens, "Firmware_Ext", ref this.szExtOfFirm);
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                // Runs on success and failure alike, so the downloaded copy does not stay in the
                // temp folder.
                usscFile.ForceDelete(Destination);
                Cursor.Current = OldCursor;
            }
        }

        /// <summary>
        /// A value that is not an integer leaves Variable unchanged.
        /// </summary>
        internal void Analyze(String[] Tokens, String keyword, ref int Variable)
        {
            if (this.IsHitKeyword(Tokens, keyword))
            {
                int value;
                if ( int.TryParse(Tokens[1], out value))
                    Variable = value;
            }
        }

        /// <summary>
        /// Any value other than "ON" in any case gives false, so "1" or "yes" turns the option off.
        /// </summary>
        internal void Analyze(String[] Tokens, String keyword, ref bool Variable)
        {
            if (this.IsHitKeyword(Tokens, keyword))
            {
                Variable = (Tokens[1].ToUpper() == "ON");
            }
        }

        /// <summary>
        /// Turns a literal backslash-n into a newline and a backslash-quote into a quote, so
        /// multi-line messages fit on a single settings line.
        /// </summary>
        internal void Analyze(String[] Tokens, String keyword, ref String Variable)
        {
            if (IsHitKeyword(Tokens, keyword))
            {               
                Variable = Tokens[1];
                Variable = Variable.Replace(@"\n", "\n");
                Variable = Variable.Replace(@"\""", "\"");
            }
        }

        /// <summary>
        /// The field is replaced even when the parse fails, leaving 0.0.0 instead of the previous
        /// value.
        /// </summary>
        internal void Analyze(String[] Tokens, String keyword, ref CVersion Variable)
        {
            if (this.IsHitKeyword(Tokens, keyword))
            {
                CVersion.TryParse(Tokens[1], '.', out Variable);
            }
        }
        /// <summary>
        /// Requiring at least two tokens is what lets every Analyze overload read Tokens[1] without
        /// a range check.
        /// </summary>
        private bool IsHitKeyword(String[] Tokens, String KeyWord)
        {
            if ( Tokens != null 
                && (Tokens.Length >= 2)
                && Tokens[0] == KeyWord )
            {
                return true;

            }
            return false;
        }
        #endregion
    }
    /// <summary>
    /// A version is a one-character prefix followed by Major, then Middle, then an optional Minor,
    /// plus trailing suffix text. bM_MM_MM records whether all three numbers were present.
    /// </summary>
    public class CVersion
    {
        public int Major;
        public int Middle;
        public int Minor;

        public String ver_prefix;
        public String ver_suffix;
        public bool bM_MM_MM = true;

        public CVersion() :
            this(0, 0, 0)
        { }
        public CVersion(int Major, int Middle, int Minor)
        {
            this.Major = Major;
            this.Middle = Middle;
            this.Minor = Minor;
            this.ver_prefix = "";
            this.ver_suffix = "";
        }
        /// <summary>
        /// Copies the parsed fields but not bM_MM_MM, which keeps its default of true even when the
        /// text had two parts.
        /// </summary>
        public CVersion(String s, char Terminator)
        {
            CVersion work;
            CVersion.TryParse(s, Terminator, out work);
            this.Major = work.Major;
            this.Middle = work.Middle;
            this.Minor = work.Minor;
            this.ver_prefix =work.ver_prefix;
            this.ver_suffix = work.ver_suffix;
        }
        /// <summary>
        /// Uses '_', the separator found in firmware file names.
        /// </summary>
        public static bool TryParse(String s, out CVersion version)
        {
            return CVersion.TryParse(s, '_', out version);
        }
        public static bool TryParse(String s, char Terminator, out CVersion version)
        {
            String[] Tokens = s.Split(Terminator);
            return CVersion.TryParseCommon(Tokens, out version);
        }

        /// <summary>
        /// With two tokens, "V1_05abc" gives Major 1, Middle 5, Minor 0, prefix "V" and suffix
        /// "abc". With three or more, "V1_05_02" gives 1, 5, 2, and tokens past the third are
        /// ignored. With fewer than two, the result is 0.0.0 and false. A failed number still
        /// leaves the other fields filled.
        /// </summary>
        private static bool TryParseCommon(String[] Tokens, out CVersion version)
        {
            bool Success_Parse = false;
            version = new CVersion();
            if (Tokens.Length == 2)
            {

                // Substring throws if the first token is empty. That exception reaches the caller,
                // so this method does not return false for it. A second token shorter than two
                // characters fails the parse.
                Success_Parse = int.TryParse(Tokens[0].Substring(1), out version.Major);
                Success_Parse &= Tokens[1].Length >= 2 && int.TryParse(Tokens[1].Substring(0, 2), out version.Middle);
                version.Minor = 0;
                version.bM_MM_MM = false;
                
                version.ver_prefix=Tokens[0].Substring(0, 1);
                if (Tokens[1].Length >= 3)
                    version.ver_suffix = Tokens[1].Substring(2).TrimEnd(' ');
            }
            else if (Tokens.Length >= 3)
            {
                Success_Parse = int.TryParse(Tokens[0].Substring(1), out version.Major);
                // Here Middle takes the whole token, so "V1_105_02" gives Middle 105, unlike the
                // two-character cut used for the last token.
                Success_Parse &= int.TryParse(Tokens[1], out version.Middle);
                Success_Parse &= Tokens[2].Length >= 2 && int.TryParse(Tokens[2].Substring(0, 2), out version.Minor);
                version.bM_MM_MM = true;
                version.ver_prefix=Tokens[0].Substring(0, 1);
                if (Tokens[2].Length >= 3)
                    version.ver_suffix = Tokens[2].Substring(2).TrimEnd(' ');
            }
            return Success_Parse;
        }
        public override string ToString()
        {
            return this.ToString(true);
        }
        /// <summary>
        /// For 1, 5, 2 with suffix "a", this gives "Version 1.05.02a", or "Version 1.05a" when the
        /// minor part is hidden. The prefix character is never shown.
        /// </summary>
        public String ToString(bool bDisplayMinorVersion)
        {
            if (this.bM_MM_MM)
            {
                if (bDisplayMinorVersion)
                    return "Version " + this.Major.ToString() + "." + this.Middle.ToString("d2") + "." + this.Minor.ToString("d2") + this.ver_suffix;
            }
            return "Version " + this.Major.ToString() + "." + this.Middle.ToString("d2")+ this.ver_suffix;
            
        }
        /// <summary>
        /// Packs each version as Major*10000 + Middle*100 + Minor, so 1.05.02 becomes 10502. The
        /// result is the signed difference, not just -1, 0 or 1. Equal numbers fall back to a
        /// culture-sensitive comparison of the suffixes, and the prefix is ignored.
        /// </summary>
        public int CompareTo(int Major, int Middle, int Minor, string ver_suffix)
        {
            int result;
            int src_version = 0,
                dst_version = 0;
            try
            {
                src_version = this.Major * 100*100 + this.Middle * 100 + this.Minor;
                dst_version = Major * 100*100 + Middle * 100 + Minor;
            }
            catch ( Exception )
            {

            }
           
            if ((result = src_version - dst_version) != 0)
                return result;
            return String.Compare(this.ver_suffix, ver_suffix);
        }
        public int CompareTo(CVersion b)
        {
            return this.CompareTo(b.Major, b.Middle, b.Minor, b.ver_suffix);
        }
        
    }
    /// <summary>
    /// Keeps the text a version came from. The numeric constructor builds it as "V" + Major +
    /// two-digit Middle + two-digit Minor, so (1, 5, 2) gives "V10502". ToString prefers
    /// FormattedString when it is set.
    /// </summary>
    internal class CVersionEx : CVersion
    {
        public String Source;
        public String FormattedString;

        public CVersionEx() :
            this(0, 0, 0)
        { }
        public CVersionEx(int Major, int Middle, int Minor) : base ( Major, Middle, Minor){
            this.Source = "V" + Major.ToString() + Middle.ToString("D2") + Minor.ToString("D2");
        }
        public CVersionEx(String s, char Terminator): base(s,Terminator)
        {
            this.Source = s;
        }
        public override string ToString()
        {
            if ( !String.IsNullOrEmpty(this.FormattedString))
                return this.FormattedString;
            return this.Source;
        }
    }
    /// <summary>
    /// Puts null entries first, then orders the rest by CVersion.CompareTo: by number first, then
    /// by suffix.
    /// </summary>
    class ComparerVersion : IComparer<CVersionEx>
    {
        public int Compare(CVersionEx x, CVersionEx y)
        {
            if (x == null && y == null) 
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            return x.CompareTo(y);
        }
    }
}
