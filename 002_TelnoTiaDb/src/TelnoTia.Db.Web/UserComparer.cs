using System;
using TelnoTia.Db.Data;
using System.Collections.Generic;

namespace TelnoTia.Db.Web
{
  /// <summary>
  /// Equal means the same Id and the same EMail (ordinal string equality); the hash uses those two
  /// fields, a null EMail counting as 0.
  /// </summary>
  public class UserComparer : IEqualityComparer<User>
  {
    public bool Equals(User x, User y)
    {
      //Check whether the compared objects reference the same data.
      if (Object.ReferenceEquals(x, y)) 
        return true;

      //Check whether any of the compared objects is null.
      if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null) )
        return false;

      return x.Id == y.Id && x.EMail == y.EMail;
    }

    public int  GetHashCode(User user)
    {
      int id_hashcode = user.Id.GetHashCode();
      int email_hashcode = user.EMail == null ? 0 : user.EMail.GetHashCode();

      return id_hashcode ^ email_hashcode;
    } 
  }
}
