namespace DB_SQL
{
  /// <summary>
  /// Separate type from Common.Unload_Params; files importing both namespaces must qualify the
  /// name.
  /// </summary>
  public class Unload_Params
  {
    // Параметры выгрузки дочернего
    public int dMatrix;
    public int sReject;
    public int sBoxCodes;
    public int sBoxes;
    public int sPallett;
  }
}
