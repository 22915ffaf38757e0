/*
 * Offers a WriteLine method that ignores its string and outputs nothing.
 */
namespace Common
{
  public class ConsoleOut
  {
    public static void WriteLine( string strOut )
    {
    }
  }
}
