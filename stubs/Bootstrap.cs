// Stand-in for the runtime of the tool that hid this program's strings (outside code, not
// rebuilt here). It decodes nothing: every id answers with a marker made from the id alone, so
// the screens show markers such as "#1940378042" where the hidden text would be.
using System.Globalization;

internal static class Bootstrap
{
    public static string GetString(int id) => "#" + id.ToString(CultureInfo.InvariantCulture);

    public static string Text(int id) => GetString(id);
}
