/*
 * Reads a command name and --key value pairs from the command line, runs one printer operation
 * through the Windows spooler, GDI and System.Drawing.Printing, and writes a single JSON object
 * that starts with "ok". Printer state comes from StanjeStampaca, which combines spooler status
 * bits, the offline attribute, a registry probe of USB ports and the job count from Red; both the
 * printer list and the single-printer report use it. Printing loads an image, picks a paper and
 * resolution from the driver's lists, and fills the whole page with the image. Queue listing and
 * cancelling open the printer by name, enumerate jobs with Red and close the handle in a finally
 * block. Every JSON string goes through Tekst, and the exit code follows whether the report begins
 * with {"ok":true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// Pomoćni program za lokalnu štampu. Svaka komanda daje jedan JSON izveštaj,
// na standardni izlaz ili u fajl zadat sa --izlaz.
internal static class Program {
    // SetJob komanda za brisanje posla (JOB_CONTROL_DELETE).
    private const int JobControlDelete = 5;
    // Štampač je van mreže.
    private const int AtributVanMreze = 0x400;
    // Stanja štampača (STATUS_*) koja se prikazuju administratoru.
    private static readonly KeyValuePair<int, string>[] Zastoji = new[] {
        new KeyValuePair<int, string>(0x80, "štampač nije povezan"),
        new KeyValuePair<int, string>(0x10, "nema papira"),
        new KeyValuePair<int, string>(0x08, "zaglavljen papir"),
        new KeyValuePair<int, string>(0x40, "problem sa papirom"),
        new KeyValuePair<int, string>(0x40000, "nema boje"),
        new KeyValuePair<int, string>(0x20000, "malo boje"),
        new KeyValuePair<int, string>(0x400000, "otvoren poklopac"),
        new KeyValuePair<int, string>(0x100000, "potrebna je intervencija"),
        new KeyValuePair<int, string>(0x02, "greška štampača"),
        new KeyValuePair<int, string>(0x01, "pauziran"),
    };

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    /// <summary>
    /// Called twice by the readers below: first with a null buffer and size 0 so that needed
    /// receives the byte count, then with a buffer of that size.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinter(IntPtr handle, int level, IntPtr buffer, int size, out int needed);

    /// <summary>
    /// Same two-call sizing pattern as GetPrinter; returned gives how many JOB_INFO_1 records were
    /// written into the buffer.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumJobs(IntPtr handle, int first, int count, int level, IntPtr buffer, int size, out int needed, out int returned);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool SetJob(IntPtr handle, int jobId, int level, IntPtr job, int command);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr devMode);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetICMProfile(IntPtr hdc, ref int size, StringBuilder name);

    // Posao u redu štampača (JOB_INFO_1).
    private struct JobInfo1 {
        /// <summary>
        /// Fields follow the native record in order and width, because Red steps through the buffer
        /// by this struct's marshalled size; inserting, removing or retyping a field shifts every
        /// field after it.
        /// </summary>
        public int JobId;
        /// <summary>
        /// Pointer fields stay IntPtr and are not read here; only the two string fields are copied
        /// out.
        /// </summary>
        public IntPtr PrinterName;
        public IntPtr MachineName;
        public IntPtr UserName;
        // Tekstovi se kopiraju pri čitanju, jer Red oslobađa bafer u kome stoje.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Document;
        public IntPtr Datatype;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string StatusText;
        public int Status;
        public int Priority;
        public int Position;
        public int TotalPages;
        public int PagesPrinted;
        /// <summary>
        /// The eight shorts hold the submission time record inline, which keeps the struct size
        /// equal to the native stride.
        /// </summary>
        public short Year;
        public short Month;
        public short DayOfWeek;
        public short Day;
        public short Hour;
        public short Minute;
        public short Second;
        public short Milliseconds;
    }

    // ---- JSON i stanje štampača ---------------------------------------------

    // JSON string pod navodnicima.
    private static string Tekst(string s) {
        // A null string becomes the JSON literal null without quotes, which is how absent values
        // such as a missing profile or status text are reported.
        if (s == null) {
            return "null";
        }
        var sb = new StringBuilder("\"");
        foreach (char c in s) {
            if (c == '"' || c == '\\') {
                sb.Append('\\').Append(c);
            } else if (c < 32) {
                sb.AppendFormat("\\u{0:x4}", (int)c);
            } else {
                sb.Append(c);
            }
        }
        return sb.Append('"').ToString();
    }

    private static string Broj(double v) {
        // At most two decimals, dot separator regardless of system culture, no trailing zeros:
        // 210.058 gives "210.06", 101.6 gives "101.6", 210.0 gives "210".
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string Greska(string poruka) {
        // Every failure report has this shape, so Main's exit-code test counts it as a failure.
        return "{\"ok\":false,\"greska\":" + Tekst(poruka) + "}";
    }

    // Stanje štampača: STATUS_* zastavice, pa atribut van mreže, pa da li je
    // USB port bez povezanog uređaja.
    private static string StanjeStampaca(string ime, out int dokumenata) {
        // Set before any return so callers get 0 when the printer cannot be opened.
        dokumenata = 0;
        IntPtr pr;
        if (!OpenPrinter(ime, out pr, IntPtr.Zero)) {
            return "nedostupan";
        }
        try {
            int needed;
            // Level 6 holds only the status word; if sizing or the read fails, stanje stays 0 and
            // no stall is reported from it.
            GetPrinter(pr, 6, IntPtr.Zero, 0, out needed);
            int stanje = 0;
            if (needed > 0) {
                IntPtr buf = Marshal.AllocHGlobal(needed);
                try {
                    if (GetPrinter(pr, 6, buf, needed, out needed)) {
                        stanje = Marshal.ReadInt32(buf);
                    }
                } finally {
                    Marshal.FreeHGlobal(buf);
                }
            }
            // The queue count is taken before the status checks so it is filled in even when a
            // stall is returned.
            dokumenata = Red(pr).Count;
            // The first matching entry of Zastoji wins, so table order sets priority: status 0x18
            // has both the jam and paper-out bits and reports paper out, whose entry comes
            // earlier.
            foreach (var z in Zastoji) {
                if ((stanje & z.Key) != 0) {
                    return z.Value;
                }
            }
            string port;
            // Reached only when no listed status bit is set, so a printer whose status word looks
            // ready can still be reported as not connected.
            int osobine = Osobine(pr, out port);
            if ((osobine & AtributVanMreze) != 0) {
                return "štampač nije povezan";
            }
            if (port != null && UsbPortPrazan(port)) {
                return "štampač je isključen ili nije povezan";
            }
            return "spreman";
        } finally {
            ClosePrinter(pr);
        }
    }

    // PRINTER_INFO_2: Port je četvrto polje, a Attributes dolazi iza 13 pokazivača.
    private static int Osobine(IntPtr h, out string port) {
        // On any failure the result is 0 and port stays null, which makes the caller skip both the
        // offline and USB checks.
        port = null;
        int needed;
        GetPrinter(h, 2, IntPtr.Zero, 0, out needed);
        if (needed <= 0) {
            return 0;
        }
        IntPtr buf = Marshal.AllocHGlobal(needed);
        try {
            if (!GetPrinter(h, 2, buf, needed, out needed)) {
                return 0;
            }
            // Offset of 3 pointer slots for the port string and 13 slots for the attribute word;
            // both scale with IntPtr.Size, so the same code reads 32- and 64-bit layouts.
            IntPtr p = Marshal.ReadIntPtr(buf, 3 * IntPtr.Size);
            port = p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p);
            return Marshal.ReadInt32(buf, 13 * IntPtr.Size);
        } finally {
            Marshal.FreeHGlobal(buf);
        }
    }

    // Da li je USB port bez povezanog uređaja: traže se instance interfejsa
    // USB štampača sa tim brojem porta; port je prazan ako je bar jedna
    // pronađena, a nijedna nije povezana (Linked = 1).
    private static bool UsbPortPrazan(string port) {
        try {
            // E.g. "USB001:" becomes "USB001" and the digits after the prefix parse to 1; a
            // non-USB port or a name like "USBX" returns false.
            string kanal = port.Trim().TrimEnd(':');
            if (!kanal.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            int broj;
            if (!int.TryParse(kanal.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out broj)) {
                return false;
            }
            const string putanja = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";
            using (var klase = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(putanja)) {
                if (klase == null) {
                    return false;
                }
                bool nadjen = false;
                // Each subkey is one interface instance; its port number and base name sit under
                // "#\Device Parameters".
                foreach (string podkljuc in klase.GetSubKeyNames()) {
                    using (var parametri = klase.OpenSubKey(podkljuc + @"\#\Device Parameters")) {
                        if (parametri == null) {
                            continue;
                        }
                        object brojPorta = parametri.GetValue("Port Number");
                        object baza = parametri.GetValue("Base Name");
                        // The instance must carry an integer port number equal to broj and base
                        // name USB, compared case-insensitively; otherwise it is skipped without
                        // touching nadjen.
                        if (!(brojPorta is int) || (int)brojPorta != broj ||
                            !string.Equals(baza as string, "USB", StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }
                    }
                    // Set after the parameters key is disposed; any matching instance with Linked
                    // equal to 1 ends the search with false at once.
                    nadjen = true;
                    using (var kontrola = klase.OpenSubKey(podkljuc + @"\#\Control")) {
                        object povezan = kontrola == null ? null : kontrola.GetValue("Linked");
                        if (povezan is int && (int)povezan == 1) {
                            return false;
                        }
                    }
                }
                // True only when at least one instance matched and none was linked; no match at
                // all gives false.
                return nadjen;
            }
        } catch (Exception) {
            // Registry errors make the probe answer false, so the state falls through to
            // "spreman".
            return false;
        }
    }

    // Red poslova datog štampača.
    private static List<JobInfo1> Red(IntPtr h) {
        var jobs = new List<JobInfo1>();
        int needed, returned;
        // At most 500 jobs are requested, starting with the first in the queue.
        EnumJobs(h, 0, 500, 1, IntPtr.Zero, 0, out needed, out returned);
        if (needed <= 0) {
            return jobs;
        }
        IntPtr buf = Marshal.AllocHGlobal(needed);
        try {
            if (!EnumJobs(h, 0, 500, 1, buf, needed, out needed, out returned)) {
                return jobs;
            }
            // Record i starts at i times the marshalled struct size; PtrToStructure copies each
            // record, including both strings, before the buffer is freed in finally.
            int size = Marshal.SizeOf(typeof(JobInfo1));
            for (int i = 0; i < returned; i++) {
                jobs.Add((JobInfo1)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * size), typeof(JobInfo1)));
            }
        } finally {
            Marshal.FreeHGlobal(buf);
        }
        return jobs;
    }

    // ---- komande ------------------------------------------------------------

    private static string Stampaci() {
        // A fresh PrinterSettings names the default printer; the flag below compares it to each
        // installed name with case-sensitive equality.
        string podrazumevan = new PrinterSettings().PrinterName;
        var sb = new StringBuilder("{\"ok\":true,\"stampaci\":[");
        bool prvi = true;
        foreach (string ime in PrinterSettings.InstalledPrinters) {
            int dokumenata;
            // Each installed printer is queried in turn, so one that cannot be opened is still
            // listed, with state "nedostupan" and 0 jobs.
            string stanje = StanjeStampaca(ime, out dokumenata);
            if (!prvi) {
                sb.Append(',');
            }
            prvi = false;
            sb.Append("{\"ime\":").Append(Tekst(ime))
                .Append(",\"podrazumevan\":").Append(ime == podrazumevan ? "true" : "false")
                .Append(",\"stanje\":").Append(Tekst(stanje))
                .Append(",\"uRedu\":").Append(dokumenata)
                .Append('}');
        }
        return sb.Append("]}").ToString();
    }

    // Milimetri: 1/100 inča → mm.
    private static double Mm(int stotiInca) {
        // E.g. 827 hundredths of an inch give 210.058 mm; a 400×600 paper gives 101.6 × 152.4 mm.
        return stotiInca * 0.254;
    }

    // Pod Mono-om ime koje CUPS ne zna baca NullReferenceException; ime je tada
    // već upisano, pa IsValid daje false.
    private static PrinterSettings Izaberi(PrinterSettings ps, string ime) {
        try {
            ps.PrinterName = ime;
        } catch (NullReferenceException) {
        }
        return ps;
    }

    // Podaci o štampaču: stanje, ICM profil, boja, papiri i rezolucije.
    private static string Stampac(string ime) {
        var ps = Izaberi(new PrinterSettings(), ime);
        // Validity is checked on the System.Drawing side; the spooler open in StanjeStampaca is
        // separate and can still report "nedostupan".
        if (!ps.IsValid) {
            return Greska("Štampač „" + ime + "“ nije pronađen u Windows-u.");
        }
        int dokumenata;
        string stanje = StanjeStampaca(ime, out dokumenata);
        string profil = null;
        // A device context is needed only to ask for the color profile; it is deleted in finally
        // whether or not the query succeeds.
        IntPtr dc = CreateDC(null, ime, null, IntPtr.Zero);
        if (dc != IntPtr.Zero) {
            try {
                // n is the buffer capacity in characters and is passed by reference to
                // GetICMProfile; if the call fails, profil stays null.
                int n = 520;
                var putanjaProfila = new StringBuilder(n);
                if (GetICMProfile(dc, ref n, putanjaProfila)) {
                    profil = putanjaProfila.ToString();
                }
            } finally {
                DeleteDC(dc);
            }
        }
        // Only the file name of the profile path is reported, or null when there is none.
        var sb = new StringBuilder("{\"ok\":true,\"ime\":").Append(Tekst(ime))
            .Append(",\"stanje\":").Append(Tekst(stanje))
            .Append(",\"uRedu\":").Append(dokumenata)
            .Append(",\"profil\":").Append(Tekst(profil != null ? Path.GetFileName(profil) : null))
            .Append(",\"uBoji\":").Append(ps.SupportsColor ? "true" : "false");
        // The paper currently set in the driver defaults, reported next to the full list.
        var aktivan = ps.DefaultPageSettings.PaperSize;
        sb.Append(",\"papir\":").Append(Tekst(aktivan.PaperName));
        sb.Append(",\"papiri\":[");
        bool prvi = true;
        foreach (PaperSize papir in ps.PaperSizes) {
            // Preskaču se papiri bez dimenzija (npr. prilagodljiva stavka).
            if (papir.Width <= 0 || papir.Height <= 0) {
                continue;
            }
            if (!prvi) {
                sb.Append(',');
            }
            prvi = false;
            sb.Append("{\"ime\":").Append(Tekst(papir.PaperName))
                .Append(",\"w\":").Append(Broj(Mm(papir.Width)))
                .Append(",\"h\":").Append(Broj(Mm(papir.Height)))
                .Append('}');
        }
        sb.Append("],\"rezolucije\":[");
        prvi = true;
        // Svaka rezolucija se navodi samo jednom.
        var videne = new HashSet<string>();
        foreach (PrinterResolution r in ps.PrinterResolutions) {
            // Non-positive values are skipped and the "XxY" key drops repeats, e.g. two 600×600
            // entries yield one; NadjiRezoluciju matches the dpi argument against this same text
            // form.
            if (r.X <= 0 || r.Y <= 0 || !videne.Add(r.X + "x" + r.Y)) {
                continue;
            }
            if (!prvi) {
                sb.Append(',');
            }
            prvi = false;
            sb.Append("{\"x\":").Append(r.X).Append(",\"y\":").Append(r.Y).Append('}');
        }
        return sb.Append("]}").ToString();
    }

    private static PrinterResolution NadjiRezoluciju(PrinterSettings ps, string dpi) {
        // Null or empty dpi means no request; the match is exact text, so "600X600" or "600 x 600"
        // finds nothing.
        if (string.IsNullOrEmpty(dpi)) {
            return null;
        }
        foreach (PrinterResolution r in ps.PrinterResolutions) {
            if (r.X + "x" + r.Y == dpi) {
                return r;
            }
        }
        return null;
    }

    private static PaperSize NadjiPapir(PrinterSettings ps, string ime, double mmw, double mmh) {
        PaperSize najbolji = null;
        // Upper bound in millimetres: only papers whose worse side deviates by strictly less than
        // 1.6 mm qualify, and each better candidate lowers the bound, so the closest wins and ties
        // keep the earlier paper.
        double razlika = 1.6;  // najviše toliko smo spremni da se zaokružimo
        foreach (PaperSize p in ps.PaperSizes) {
            // A given name overrides dimensions entirely: only a case-insensitive exact name match
            // is returned, and with no match the result is null even if mmw and mmh were given.
            if (!string.IsNullOrEmpty(ime)) {
                if (string.Equals(p.PaperName, ime, StringComparison.OrdinalIgnoreCase)) {
                    return p;
                }
                continue;
            }
            if (mmw <= 0 || mmh <= 0) {
                continue;
            }
            // Drajver ne mora razlikovati portret od pejzaža, pa se poredi i
            // obrnut papir.
            double dw = Math.Min(Mm(p.Width), Mm(p.Height));
            double dh = Math.Max(Mm(p.Width), Mm(p.Height));
            // Short side is compared with short side and long with long. E.g. request 210×297
            // against 827×1169: deviations 0.058 and 0.074, so 0.074 qualifies; request 100×150
            // against 400×600: deviations 1.6 and 2.4, so 2.4 rejects it.
            double odstupanje = Math.Max(Math.Abs(dw - Math.Min(mmw, mmh)), Math.Abs(dh - Math.Max(mmw, mmh)));
            if (odstupanje < razlika) {
                razlika = odstupanje;
                najbolji = p;
            }
        }
        return najbolji;
    }

    private static string Stampaj(Dictionary<string, string> a) {
        string ime = Uzmi(a, "stampac");
        string fajl = Uzmi(a, "fajl");
        // A missing fajl argument also ends here.
        if (!File.Exists(fajl)) {
            return Greska("Slika za štampu nije pronađena.");
        }
        // Copies are truncated to an integer and clamped to 1–999: "2.7" gives 2, a missing or
        // unparsable value gives 1.
        int kopija = Math.Max(1, Math.Min(999, (int)BrojIz(a, "kopije", 1)));
        double mmw = BrojIz(a, "mmw", 0), mmh = BrojIz(a, "mmh", 0);
        using (var slika = Image.FromFile(fajl))
        using (var doc = new PrintDocument()) {
            // The printer name comes from the stampac argument that Main already checked for
            // emptiness.
            Izaberi(doc.PrinterSettings, ime);
            if (!doc.PrinterSettings.IsValid) {
                return Greska("Štampač „" + ime + "“ nije pronađen u Windows-u.");
            }
            // Bez dijaloga o napretku štampe.
            doc.PrintController = new StandardPrintController();
            // The document name becomes the spooler job name, which Otkazi later matches by prefix
            // against its naziv argument.
            doc.DocumentName = Uzmi(a, "naziv") ?? "EventPrint Studio";
            doc.OriginAtMargins = false;
            string napomena = null;
            PaperSize papir = NadjiPapir(doc.PrinterSettings, Uzmi(a, "papir"), mmw, mmh);
            if (papir != null) {
                doc.DefaultPageSettings.PaperSize = papir;
            } else if (mmw > 0) {
                // Added only when dimensions were requested; an unknown paper name without
                // dimensions falls back silently.
                napomena = "U drajveru nema papira " + Broj(mmw) + " × " + Broj(mmh) + " mm; korišćen je papir podešen u štampaču.";
            }
            string dpi = Uzmi(a, "dpi");
            PrinterResolution rez = NadjiRezoluciju(doc.PrinterSettings, dpi);
            if (rez != null) {
                doc.DefaultPageSettings.PrinterResolution = rez;
            } else if (!string.IsNullOrEmpty(dpi)) {
                // Both notes, if any, are joined with one space; "600x600" is shown as "600 ×
                // 600".
                napomena = (napomena != null ? napomena + " " : string.Empty)
                    + "Drajver nema rezoluciju " + dpi.Replace("x", " × ") + " dpi; korišćena je rezolucija podešena u štampaču.";
            }
            // Read after paper selection, so it is the chosen or the driver's paper. Landscape is
            // set when exactly one of image and paper is wider than tall: a 3000×2000 image on
            // 400×600 paper gives true != false.
            var cilj = doc.DefaultPageSettings.PaperSize;
            // Pejzaž kad se orijentacija slike i papira razlikuje.
            doc.DefaultPageSettings.Landscape = (slika.Width > slika.Height) != (cilj.Width > cilj.Height);
            // Slika se uvek ispunjava po ivicama.
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // Broj kopija: ako sam drajver ume više, šalje se jednom; ako ne,
            // isti dokument se šalje više puta.
            bool drajver = doc.PrinterSettings.MaximumCopies >= kopija;
            // With a driver allowing 1 copy and kopija 3, Copies stays unchanged and the loop
            // below sends three jobs.
            if (drajver) {
                doc.PrinterSettings.Copies = (short)kopija;
            }
            // Slika ispunjava celu stranu, skrojena po centru.
            doc.PrintPage += (s, e) => {
                var g = e.Graphics;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                var povrsina = e.PageBounds;
                // With OriginAtMargins false the drawing origin sits at the printable area, so
                // shifting by the negated hard margins puts coordinates at the physical page
                // corner.
                float ox = -e.PageSettings.HardMarginX, oy = -e.PageSettings.HardMarginY;
                // The larger ratio makes the image cover the page and crop evenly. E.g. bounds
                // 600×400 and image 3000×1800: ratios 0.2 and 0.222, size 666.7×400, left edge ox
                // − 33.3, cutting 33.3 units on each side.
                float scale = Math.Max(povrsina.Width / (float)slika.Width, povrsina.Height / (float)slika.Height);
                float dw = slika.Width * scale, dh = slika.Height * scale;
                float l = ox + (povrsina.Width - dw) / 2f;
                float t = oy + (povrsina.Height - dh) / 2f;
                g.DrawImage(slika, l, t, dw, dh);
                // One page per print job; copies come from the driver setting or the loop below.
                e.HasMorePages = false;
            };
            int poslato = drajver ? 1 : kopija;
            for (int i = 0; i < poslato; i++) {
                // Print runs synchronously, so the image stays undisposed until every pass
                // finishes.
                doc.Print();
            }
            return "{\"ok\":true,\"papir\":" + Tekst(cilj.PaperName) + ",\"napomena\":" + Tekst(napomena) + "}";
        }
    }

    private static string RedStampaca(string ime) {
        IntPtr pr;
        // Failure to open gives an error report rather than an empty list.
        if (!OpenPrinter(ime, out pr, IntPtr.Zero)) {
            return Greska("Štampač „" + ime + "“ nije dostupan.");
        }
        try {
            var sb = new StringBuilder("{\"ok\":true,\"dokumenti\":[");
            bool prvi = true;
            foreach (JobInfo1 j in Red(pr)) {
                if (!prvi) {
                    sb.Append(',');
                }
                prvi = false;
                // stanje is the raw status bit field as a number and opis the spooler's text or
                // null; a null document name is written as an empty string.
                sb.Append("{\"id\":").Append(j.JobId)
                    .Append(",\"naziv\":").Append(Tekst(j.Document ?? string.Empty))
                    .Append(",\"stanje\":").Append(j.Status)
                    .Append(",\"opis\":").Append(Tekst(j.StatusText))
                    .Append(",\"strana\":").Append(j.PagesPrinted)
                    .Append(",\"ukupno\":").Append(j.TotalPages)
                    .Append('}');
            }
            return sb.Append("]}").ToString();
        } finally {
            ClosePrinter(pr);
        }
    }

    private static string Otkazi(string ime, string pocetak) {
        // Needed because every name starts with the empty string, so an empty prefix would delete
        // all jobs.
        if (string.IsNullOrEmpty(pocetak)) {
            return Greska("Nije naveden posao.");
        }
        IntPtr pr;
        if (!OpenPrinter(ime, out pr, IntPtr.Zero)) {
            return Greska("Štampač „" + ime + "“ nije dostupan.");
        }
        try {
            int uklonjeno = 0;
            foreach (JobInfo1 j in Red(pr)) {
                // Brišu se poslovi čiji naziv počinje zadatim tekstom.
                string naziv = j.Document ?? string.Empty;
                // Ordinal, case-sensitive prefix; a job whose delete call fails is skipped without
                // error, and only successful deletes are counted.
                if (naziv.StartsWith(pocetak, StringComparison.Ordinal) &&
                    SetJob(pr, j.JobId, 0, IntPtr.Zero, JobControlDelete)) {
                    uklonjeno++;
                }
            }
            return "{\"ok\":true,\"uklonjeno\":" + uklonjeno + "}";
        } finally {
            ClosePrinter(pr);
        }
    }

    private static string Uzmi(Dictionary<string, string> a, string ime) {
        string v;
        // Missing keys give null, which callers treat as not given.
        return a.TryGetValue(ime, out v) ? v : null;
    }

    private static double BrojIz(Dictionary<string, string> a, string ime, double podrazumevano) {
        double v;
        // Invariant culture, so "2.5" parses and "2,5" falls back to the default; exponents such
        // as "1e2" are accepted.
        return double.TryParse(Uzmi(a, ime) ?? string.Empty, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : podrazumevano;
    }

    [STAThread]
    private static int Main(string[] args) {
        var a = new Dictionary<string, string>();
        // args[0] is the command and pairs are read from index 1, so a trailing unpaired argument
        // is ignored, a pair whose key lacks "--" is skipped whole, and a repeated key keeps its
        // last value.
        for (int i = 1; i + 1 < args.Length; i += 2) {
            if (args[i].StartsWith("--")) {
                a[args[i].Substring(2)] = args[i + 1];
            }
        }
        string izvestaj;
        try {
            string komanda = args.Length > 0 ? args[0] : string.Empty;
            string ime = Uzmi(a, "stampac");
            // Listing printers is the only command that needs no stampac argument; all others are
            // refused before dispatch when it is empty.
            if (komanda == "stampaci") {
                izvestaj = Stampaci();
            } else if (string.IsNullOrEmpty(ime)) {
                izvestaj = Greska("Štampač nije izabran.");
            } else if (komanda == "stampac") {
                izvestaj = Stampac(ime);
            } else if (komanda == "stampaj") {
                izvestaj = Stampaj(a);
            } else if (komanda == "red") {
                izvestaj = RedStampaca(ime);
            } else if (komanda == "otkazi") {
                izvestaj = Otkazi(ime, Uzmi(a, "naziv"));
            } else {
                izvestaj = Greska("Nepoznat zadatak.");
            }
        } catch (Exception x) {
            // Any exception from a command becomes an error report with its message, so output is
            // still one JSON object.
            izvestaj = Greska(x.Message);
        }
        string cilj = Uzmi(a, "izlaz");
        try {
            if (!string.IsNullOrEmpty(cilj)) {
                // UTF-8 without a byte order mark, matching the unescaped non-ASCII text that
                // Tekst leaves in.
                File.WriteAllText(cilj, izvestaj, new UTF8Encoding(false));
            } else {
                Console.Out.Write(izvestaj);
            }
        } catch (Exception) {
            // Exit code 2 means the report could not be written; 0 and 1 below separate success
            // from an error report.
            return 2;
        }
        return izvestaj.StartsWith("{\"ok\":true") ? 0 : 1;
    }
}
