using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Web.Security;
using System.Web;
using System.Security.Authentication;

namespace TelnoTia.Db.Web
{
  public static class Security
  {
    #region Methods

      /// <summary>
      /// Rejects a null or empty user name or password without a database call; useHash picks the
      /// salted-hash check over the stored-value check.
      /// </summary>
      public static Boolean ValidateUser(String userName, String password, Boolean useHash)
      {
        Boolean bRetVal = false;

        if (String.IsNullOrEmpty(userName))
        {
          Trace.WriteLine("[ValidateUser] Input validation of userName failed.");
          return false;
        }
        if (String.IsNullOrEmpty(password))
        {
          Trace.WriteLine("[ValidateUser] Input validation of password failed.");
          return false;
        }

        // A Boolean flag used to indicate if the  
        // supplied credentials are valid 
        if (useHash)
        {
          bRetVal = CheckPasswordHashCompare(userName, password);
        }
        else
        {
          bRetVal = CheckPasswordCompare(userName, password);
        }

        return bRetVal;
      }

      #region Helper Functions
      private static Boolean CheckPasswordCompare(String userName, String password)
      {
          String sDBValue = "";

          // Get length of expected result set and first data item of result set within  
          // a try/catch block in case an exception si thrown  
          DbSession db = new DbSession( AreaManager.GetAreaConnectionString(HttpContext.Current.Request) );

          // Any failure is only traced: sDBValue stays empty and the check below turns it into a
          // rejected login.
          try
          {
              db.Open();
              sDBValue = DbUtility.DbToString(db.ExecuteScalar("SELECT u.Password FROM [User] u INNER JOIN Account a ON u.UserId = a.AccountId WHERE a.Account = @UserName",
                                                     new SqlParam("UserName", userName)));
          }
          catch (Exception ex)
          {
              Trace.WriteLine("[ValidateUser] Exception " + ex.Message);
          }
          finally
          {
              if (db != null && db.Active)
              {
                  db.Close();
              }
          }

          // No matching account, a null column and a failed query all arrive here as an empty
          // string.
          if (String.IsNullOrEmpty(sDBValue))
          {
              return false;
          }

          // Compare the DB stored value to the password  
          // supplied by the user in a time that does not depend on where they differ
          return sDBValue.Length == password.Length && sDBValue.Zip(password, (a, b) => a ^ b).Aggregate(0, (x, y) => x | y) == 0;
      }

      private static Boolean CheckPasswordHashCompare(String userName, String password)
      {
        String sSalt = "";
        String sSHA1 = "";

        // Get length of expected result set and first data item of result set within  
        // a try/catch block in case an exception si thrown  
        DbSession db = new DbSession( AreaManager.GetAreaConnectionString(HttpContext.Current.Request) );

        try
        {
          db.Open();
          using (DataTable table = db.ExecuteDataTable("SELECT u.PasswordHash, u.PasswordSalt FROM [User] u INNER JOIN Account a ON u.UserId = a.AccountId WHERE a.Account = @UserName",
                                              new SqlParam("UserName", userName)))
          {
              // Zero or several matching accounts reject the login; finally still closes the
              // session on this early return.
              if (table.Rows.Count == 1)
              {
                  sSHA1 = DbUtility.DbToString(table.Rows[0]["PasswordHash"]);
                  sSalt = DbUtility.DbToString(table.Rows[0]["PasswordSalt"]);
              }
              else
              {
                  return false;
              }
          }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[ValidateUser] Exception " + ex.Message);
        }
        finally
        {
            if (db != null && db.Active)
            {
                db.Close();
            }
        }

        if (String.IsNullOrEmpty(sSHA1) || String.IsNullOrEmpty(sSalt))
        {
          return false;
        }

        // Calculate hash from supplied password value using  
        // the salt value returned from the database  
        String sPasswordHash = CryptoUtility.GenerateHash(password, sSalt);
        // Compare the DB stored hashed value to the hashed  
        // password value calculated for the credentials  
        // supplied by the user  
        return (String.Compare(sPasswordHash, sSHA1, false) == 0);
      }
      #endregion
    #endregion
  }
}
