/*
 * Holds one SQL parameter as a DbType, a value and an AutoInc flag.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamSql
  {
    public ParamSql()
    {
    }

    /// <summary>
    /// bAutoInc defaults to false; the parameterless constructor leaves all fields at their
    /// defaults.
    /// </summary>
    public ParamSql( DbType t, object val, bool bAutoInc = false )
    {
      Type = t;
      Value = val;
      AutoInc = bAutoInc;
    }

    public DbType Type;
    public object Value;
    public bool AutoInc;
  }

}
