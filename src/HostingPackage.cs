/*
 * Plain data holder for a package's name, storage, user count and price.
 */
namespace TorroNix
{
  internal class HostingPackage
  {
    public string Name { get; set; }
    public string Storage { get; set; }
    public int Num_User { get; set; }
    public string Price { get; set; }
  }

}
