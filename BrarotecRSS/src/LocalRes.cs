/*
 * Exposes one static Resource, shared by every LocalRes, through Res.
 */
using MiveRex;

namespace BrarotecRSS
{
  public class LocalRes
  {
    private static Resource rRes = new Resource();

    public Resource Res
    {
      get { return rRes; }
    }
  }
}
