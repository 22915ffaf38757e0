/*
 * Holds settings for unloading data, either to an SQL database or to a directory with a file type,
 * plus integer settings for the child unload. Each constructor fills only its own group, so the
 * rest keep empty-string or zero defaults.
 */
namespace Common;

#region
#endregion

// Параметры выгрузки родителя
public class Unload_Params
{
  public string UnloadType ="";              // Тип выгрузки
  public string DBType     ="";          // Тип БД SQL
  public string DBServer   ="";
  public string DBName     ="";
  public string DBUser     ="";
  public string DBPwd      ="";

  public string DirPath    = ""; 
  public string fileType   = "";

  // Параметры выгрузки дочернего
  public int dMatrix;
  public int sReject;
  public int sBoxCodes;
  public int sBoxes;
  public int sPallett;

  public Unload_Params( string _unload_type, string _db_type, string _server, string _name, 
                        string _user, string _pwd )
  {
    UnloadType=_unload_type;
    DBType=_db_type;
    DBServer=_server;
    DBName=_name;
    DBUser=_user;
    DBPwd=_pwd;
  }

  public Unload_Params( string _unload_type, string _dirpath, string _filetype )
  {
    UnloadType=_unload_type;
    DirPath=_dirpath;
    fileType=_filetype;
  }

  /// <summary>
  /// Leaves every field at its default; callers may set the public fields afterwards.
  /// </summary>
  public Unload_Params()
  {
  }
}
