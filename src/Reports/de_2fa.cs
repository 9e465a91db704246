// German two-factor sheet: the same layout as en_2fa, filled from the same data.
namespace TorroNix.Reports {
    public class de_2fa : en_2fa {
    }
}
