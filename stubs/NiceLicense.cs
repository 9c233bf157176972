using System.Windows.Forms;

// Stand-in for the maker's licence service, which is not part of this project and can't be had
// here. It always refuses: no key, switch, setting or date passes it.
internal static class NiceLicense
{
    public static bool Check(string product, string name)
    {
        MessageBox.Show("Non è stata trovata una licenza valida per " + name + ".", name, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        return false;
    }
}
