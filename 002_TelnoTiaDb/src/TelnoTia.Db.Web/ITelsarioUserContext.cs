/*
 * Exposes a user and a deputy user, each by name and as a User object.
 */
using System;
using TelnoTia.Db.Data;

namespace TelnoTia.Db.Web
{
    public interface ITelsarioUserContext
    {
        String UserName { get; }
        String DeputyUserName { get; }

        User User { get; }
        User DeputyUser { get; }
    }
}
