using LanneVia;

namespace RaltaVik;

public static class ApiSettings
{
    public static Credentials Credentials { get; set; } = new Credentials();

    public static Me Whoami { get; set; } = new Me();

    public static Workshop Workshop { get; set; } = new Workshop();
}
