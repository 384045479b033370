/*
 * Makes the booking record [Serializable] and adds no members of its own.
 */
using System;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamBuchung : BuchungsDaten
  {

  }
}
