using LanneVia;

namespace RaltaVik;

public static class ApiSettings
{
    public static Credentials Credentials { get; set; } = new Credentials();

    public static Me Whoami { get; set; } = new Me();

    public static Workshop Workshop { get; set; } = new Workshop();

    // The report settings' pictures, which ReportMaker puts on the customer report
    public static byte[] LogoImage { get; set; }

    public static byte[] VoucherImage { get; set; }
}
