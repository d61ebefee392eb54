/*
 * Runs the built Program.exe under mono as a child process for each command and checks its exit
 * code and the JSON it prints. Izvrsi is the single launcher: Sh uses it for bash commands that
 * set up the CUPS queue, and Pokreni uses it for the program and parses stdout as JSON. Greska
 * checks the shape of a failure reply. Several tests first disable Foto so that jobs sent with
 * Posalji stay queued and can be counted, and Dispose restores the queue after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

// Testovi pokreću program kao korisnik (mono Program.exe ...) nad CUPS redom Foto
// iz stubs/setup.sh. CUPS je zajedničko stanje: testovi su u jednoj klasi, pa idu
// redom, a posle svakog Foto je ponovo uključen, prima poslove i red mu je prazan.
public class ProgramTests : IDisposable {
    /// <summary>
    /// Four levels above the test output directory. The program path, the working directory and the
    /// stubs library path are all resolved from here.
    /// </summary>
    private static readonly string Koren = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Exe = Path.Combine(Koren, "src/bin/Debug/net48/Program.exe");
    // PNG 2 × 3 piksela.
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAADCAIAAAA2iEnWAAAAGklEQVR4nGNgYGCoB2KGUIb6UCC1iqF+FQMAGpYDfDm/IdUAAAAASUVORK5CYII=";

    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so this runs after
    /// every test. Jobs are cancelled before cupsenable, so nothing left in a disabled queue gets a
    /// chance to print.
    /// </summary>
    public void Dispose() {
        Sh("cancel -a -x Foto; cupsenable Foto; cupsaccept Foto");
    }

    private static string Sh(string komanda) {
        return Izvrsi("bash", "-c", komanda).izlaz;
    }

    /// <summary>
    /// Only stdout is redirected. ReadToEnd comes before WaitForExit so the child cannot block on a
    /// full pipe while the test waits for it to exit. Prepending the stubs directory to
    /// LD_LIBRARY_PATH makes the child and anything it starts load libraries from there first.
    /// </summary>
    private static (int kod, string izlaz) Izvrsi(string program, params string[] argumenti) {
        var si = new ProcessStartInfo(program) { RedirectStandardOutput = true, WorkingDirectory = Koren };
        foreach (string a in argumenti) {
            si.ArgumentList.Add(a);
        }
        si.Environment["LD_LIBRARY_PATH"] = Path.Combine(Koren, "stubs");
        using (var p = Process.Start(si)) {
            string izlaz = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, izlaz);
        }
    }

    /// <summary>
    /// If stdout is not valid JSON, Parse throws and the test fails, so every command, including
    /// failing ones, must print JSON.
    /// </summary>
    private static (int kod, JsonElement json) Pokreni(params string[] argumenti) {
        var r = Izvrsi("mono", argumenti.Prepend(Exe).ToArray());
        return (r.kod, JsonDocument.Parse(r.izlaz).RootElement);
    }

    private static string Tekst(JsonElement j, string ime) {
        return j.GetProperty(ime).GetString();
    }

    /// <summary>
    /// A failure means exit code 1, "ok": false, and the message appearing as a substring of
    /// "greska".
    /// </summary>
    private static void Greska(string poruka, params string[] argumenti) {
        var r = Pokreni(argumenti);
        Assert.Equal(1, r.kod);
        Assert.False(r.json.GetProperty("ok").GetBoolean());
        Assert.Contains(poruka, Tekst(r.json, "greska"));
    }

    /// <summary>
    /// Single throws if Foto is missing from the list or appears more than once.
    /// </summary>
    private static JsonElement Foto() {
        var r = Pokreni("stampaci");
        Assert.Equal(0, r.kod);
        return r.json.GetProperty("stampaci").EnumerateArray().Single(s => Tekst(s, "ime") == "Foto");
    }

    /// <summary>
    /// lp reports the new job as "Foto-&lt;number&gt;" and the regex takes that number. The single
    /// quotes keep a title with spaces as one argument to bash. If nothing matches, the group is
    /// empty and int.Parse throws.
    /// </summary>
    private static int Posalji(string naziv) {
        return int.Parse(Regex.Match(Sh("echo posao | lp -d Foto -t '" + naziv + "'"), @"Foto-(\d+)").Groups[1].Value);
    }

    /// <summary>
    /// The same temp path is overwritten on every call.
    /// </summary>
    private static string Slika() {
        string fajl = Path.Combine(Path.GetTempPath(), "stampa-test.png");
        File.WriteAllBytes(fajl, Convert.FromBase64String(Png));
        return fajl;
    }

    [Fact]
    public void StampaciPokazujePodrazumevaniFotoIStanjeReda() {
        var f = Foto();
        Assert.True(f.GetProperty("podrazumevan").GetBoolean());
        Assert.Equal("spreman", Tekst(f, "stanje"));
        Assert.Equal(0, f.GetProperty("uRedu").GetInt32());
        Sh("cupsdisable Foto");
        Posalji("Prvi");
        f = Foto();
        Assert.Equal("pauziran", Tekst(f, "stanje"));
        Assert.Equal(1, f.GetProperty("uRedu").GetInt32());
        // After cancelling jobs and re-enabling, the queue still rejects new jobs, and that state
        // is reported separately from paused.
        Sh("cancel -a -x Foto; cupsenable Foto; cupsreject Foto");
        Assert.Equal("štampač nije povezan", Tekst(Foto(), "stanje"));
    }

    [Fact]
    public void StampacDajeProfilPapireIRezolucije() {
        var r = Pokreni("stampac", "--stampac", "Foto");
        Assert.Equal(0, r.kod);
        Assert.Equal("spreman", Tekst(r.json, "stanje"));
        Assert.Equal(0, r.json.GetProperty("uRedu").GetInt32());
        Assert.Equal("srgb.icc", Tekst(r.json, "profil"));
        Assert.True(r.json.GetProperty("uBoji").GetBoolean());
        Assert.Equal("A4", Tekst(r.json, "papir"));
        var a5 = r.json.GetProperty("papiri").EnumerateArray().Single(p => Tekst(p, "ime") == "A5");
        // The A5 size is compared exactly to 148.34 × 209.8, not to 148 × 210.
        Assert.Equal(148.34, a5.GetProperty("w").GetDouble());
        Assert.Equal(209.8, a5.GetProperty("h").GetDouble());
        var rez = r.json.GetProperty("rezolucije").EnumerateArray().Select(x => x.GetProperty("x") + "x" + x.GetProperty("y")).ToList();
        Assert.Contains("600x600", rez);
        // Each x×y resolution pair is listed only once.
        Assert.Equal(rez.Count, rez.Distinct().Count());
        Greska("nije pronađen", "stampac", "--stampac", "Nema");
    }

    [Fact]
    public void StampajSaljeKopijeNaNadjeniPapir() {
        Sh("cupsdisable Foto");
        var r = Pokreni("stampaj", "--stampac", "Foto", "--fajl", Slika(), "--mmw", "148", "--mmh", "210", "--kopije", "2", "--naziv", "Test");
        Assert.Equal(0, r.kod);
        Assert.Equal("A5", Tekst(r.json, "papir"));
        Assert.Equal(JsonValueKind.Null, r.json.GetProperty("napomena").ValueKind);
        // lpstat -o prints one line per job, so two copies show up as two queued jobs.
        Assert.Equal(2, Sh("lpstat -o Foto").Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }

    [Fact]
    public void StampajNapominjeNepoznatPapirIRezolucijuIOdbijaLosUlaz() {
        Sh("cupsdisable Foto");
        // 146 × 208 mm matches no paper and 700×700 no resolution, so the program falls back to
        // A4, the default seen in the previous test, and reports both misses in "napomena".
        var r = Pokreni("stampaj", "--stampac", "Foto", "--fajl", Slika(), "--mmw", "146", "--mmh", "208", "--dpi", "700x700");
        Assert.Equal("A4", Tekst(r.json, "papir"));
        Assert.Contains("nema papira 146 × 208 mm", Tekst(r.json, "napomena"));
        Assert.Contains("nema rezoluciju 700 × 700 dpi", Tekst(r.json, "napomena"));
        // An explicit --papir wins over the 210 × 297 mm size, and lowercase "a5" is accepted.
        r = Pokreni("stampaj", "--stampac", "Foto", "--fajl", Slika(), "--papir", "a5", "--mmw", "210", "--mmh", "297", "--dpi", "600x600");
        Assert.Equal("A5", Tekst(r.json, "papir"));
        Assert.Equal(JsonValueKind.Null, r.json.GetProperty("napomena").ValueKind);
        Greska("Slika za štampu nije pronađena.", "stampaj", "--stampac", "Foto", "--fajl", "/nema/slika.png");
        Greska("nije pronađen", "stampaj", "--stampac", "Nema", "--fajl", Slika());
    }

    [Fact]
    public void RedNabrajaPosloveStampaca() {
        Sh("cupsdisable Foto");
        int prvi = Posalji("Prvi"), drugi = Posalji("Drugi");
        var r = Pokreni("red", "--stampac", "Foto");
        Assert.Equal(0, r.kod);
        var d = r.json.GetProperty("dokumenti").EnumerateArray().ToArray();
        // Jobs come back in the order they were sent, and each has stanje 0 while the queue is
        // disabled.
        Assert.Equal(new[] { prvi, drugi }, d.Select(x => x.GetProperty("id").GetInt32()));
        Assert.Equal(new[] { "Prvi", "Drugi" }, d.Select(x => Tekst(x, "naziv")));
        Assert.All(d, x => Assert.Equal(0, x.GetProperty("stanje").GetInt32()));
        Greska("nije dostupan", "red", "--stampac", "Nema");
    }

    [Fact]
    public void OtkaziBriseSamoPosloveSaZadatimPocetkom() {
        Sh("cupsdisable Foto");
        Posalji("Svadba 1");
        Posalji("svadba 2");
        Posalji("Rođendan");
        var r = Pokreni("otkazi", "--stampac", "Foto", "--naziv", "Svadba");
        Assert.Equal(0, r.kod);
        // Prefix matching is case-sensitive, so only "Svadba 1" is removed and "svadba 2" stays.
        Assert.Equal(1, r.json.GetProperty("uklonjeno").GetInt32());
        var ostali = Pokreni("red", "--stampac", "Foto").json.GetProperty("dokumenti").EnumerateArray().Select(d => Tekst(d, "naziv"));
        Assert.Equal(new[] { "svadba 2", "Rođendan" }, ostali);
        Greska("Nije naveden posao.", "otkazi", "--stampac", "Foto");
    }

    [Fact]
    public void IzvestajIdeUFajlIDajeIzlazniKod() {
        string fajl = Path.Combine(Path.GetTempPath(), "stampa-izvestaj.json");
        var r = Izvrsi("mono", Exe, "stampaci");
        Assert.Equal(0, Izvrsi("mono", Exe, "stampaci", "--izlaz", fajl).kod);
        byte[] bajtovi = File.ReadAllBytes(fajl);
        Assert.Equal((byte)'{', bajtovi[0]);
        // The file holds exactly what stdout would, and its first byte is '{', so no byte-order
        // mark is written.
        Assert.Equal(r.izlaz, File.ReadAllText(fajl));
        Greska("Štampač nije izabran.", "red");
        Greska("Nepoznat zadatak.", "nesto", "--stampac", "Foto");
        // An unwritable output path gives exit code 2, which is distinct from the code 1 used for
        // command errors.
        Assert.Equal(2, Izvrsi("mono", Exe, "stampaci", "--izlaz", "/nema/izvestaj.json").kod);
    }
}
