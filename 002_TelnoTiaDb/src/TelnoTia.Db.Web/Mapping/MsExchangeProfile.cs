/*
 * Configures AutoMapper conversions from DataRow columns to User, using DbUtility converters, and
 * from MailQueue records to Aspose appointments and Exchange tasks. Register builds the static
 * Mapper configuration from this profile, so callers must call it before any Mapper.Map call, as
 * the user context helper does before mapping user rows. The extension class rebuilds ResolveUsing
 * and UseValue on top of MapFrom.
 */
namespace TelnoTia.Db.Web.Mapping
{
    using System;
    using System.Data;
    using System.Linq;
    using Aspose.Email;
    using Aspose.Email.Calendar;
    using AutoMapper;

    /// <summary>
    /// Mapping of DataRows to entities
    /// </summary>
    public class MsExchangeProfile : Profile
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs the factory at most once, so repeated Register
        /// calls never reinitialize the Mapper. If the factory throws, that exception is cached and
        /// rethrown on every later Register call.
        /// </summary>
        private static readonly Lazy<bool> registered = new Lazy<bool>(() =>
        {
            // Initialize sets the whole static configuration, so a later Initialize call elsewhere
            // would replace this profile's maps.
            Mapper.Initialize(cfg => cfg.AddProfile<MsExchangeProfile>());
            return true;
        });

        /// <summary>
        /// Registers the profile with the static Mapper once, before the first mapping
        /// </summary>
        public static void Register()
        {
            // Reading Value is what runs the factory on the first call; the bool itself is
            // discarded.
            _ = registered.Value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MsExchangeProfile"/> class
        /// </summary>
        public MsExchangeProfile()
        {
            // Each member reads its column by name, so a row without one of these columns throws
            // when mapped, not when configured.
            CreateMap<DataRow, TelnoTia.Db.Data.User>()
                .ForMember(u => u.Account, opt => opt.MapFrom(dr => DbUtility.DbToString(dr["Account"])))
                .ForMember(u => u.EMail, opt => opt.MapFrom(dr => DbUtility.DbToString(dr["EMail"])))
                .ForMember(u => u.Enabled, opt => opt.MapFrom(dr => DbUtility.DbToBoolean(dr["Enabled"])))
                .ForMember(u => u.FullName, opt => opt.MapFrom(dr => DbUtility.DbToString(dr["FullName"])))
                .ForMember(u => u.Id, opt => opt.MapFrom(dr => DbUtility.DbToLong(dr["Id"])))
                .ForMember(u => u.IsBoss, opt => opt.MapFrom(dr => DbUtility.DbToBoolean(dr["IsBoss"])))
                .ForMember(u => u.IsFunctionalAdministrator, opt => opt.MapFrom(dr => DbUtility.DbToBoolean(dr["IsFunctionalAdministrator"])))
                .ForMember(u => u.IsReceiveMail, opt => opt.MapFrom(dr => DbUtility.DbToBoolean(dr["IsReceiveMail"])))
                .ForMember(u => u.Name, opt => opt.MapFrom(dr => DbUtility.DbToString(dr["Name"])));
            
            // A missing BeginDate or EndDate falls back to the current local time, so both can
            // become the same instant.
            CreateMap<MailQueue, Appointment>()
                .ForMember(a => a.StartDate, opt => opt.MapFrom(d => d.BeginDate ?? DateTime.Now))
                .ForMember(a => a.EndDate, opt => opt.MapFrom(d => d.EndDate ?? DateTime.Now))
                .ForMember(a => a.Location, opt => opt.MapFrom(d => d.Place))
                .ForMember(a => a.Summary, opt => opt.MapFrom(d => d.Subject))
                .ForMember(a => a.Description, opt => opt.MapFrom(d => d.Body))
                .ForMember(a => a.Organizer, opt => opt.ResolveUsing(d => new MailAddress(d.From)))
                .ForMember(a => a.Attendees, opt => opt.ResolveUsing(d => 
                {
                    var coll  = new MailAddressCollection();
                    coll.AddRange(d.To.Split(',').Select(x => new MailAddress(x)));
                    return coll;
                }));

            // Unlike the appointment map, StartDate and DueDate copy the nullable dates with no
            // DateTime.Now fallback. Every task body is marked as HTML, and every status is set to
            // WaitingOnOthers.
            CreateMap<MailQueue, Aspose.Email.Clients.Exchange.WebService.ExchangeTask>()
                .ForMember(t => t.Attendees, opt => opt.ResolveUsing(d => 
                    {
                        var coll  = new MailAddressCollection();
                        coll.AddRange(d.To.Split(',').Select(x => new MailAddress(x)));
                        return coll;
                    }))
                .ForMember(t => t.Subject, opt => opt.MapFrom(d => d.Subject))
                .ForMember(t => t.Body, opt => opt.MapFrom(d => d.Body))
                .ForMember(t => t.IsBodyHtml, opt => opt.UseValue(true))
                .ForMember(t => t.Status, opt => opt.UseValue(Aspose.Email.Clients.Exchange.WebService.ExchangeTaskStatus.WaitingOnOthers))
                .ForMember(t => t.Organizer, opt => opt.ResolveUsing(d => new MailAddress(d.From)))
                .ForMember(t => t.StartDate, opt => opt.MapFrom(d => d.BeginDate))
                .ForMember(t => t.DueDate, opt => opt.MapFrom(d => d.EndDate));
        }
    }

    /// <summary>
    /// ResolveUsing / UseValue of older AutoMapper versions, forwarded to MapFrom
    /// </summary>
    public static class MemberConfigurationExpressionExtensions
    {
        public static void ResolveUsing<TSource, TDestination, TMember, TResult>(this IMemberConfigurationExpression<TSource, TDestination, TMember> opt, Func<TSource, TResult> resolver)
        {
            // The destination argument is ignored, so the resolver only ever sees the source
            // object.
            opt.MapFrom((source, destination) => resolver(source));
        }

        public static void UseValue<TSource, TDestination, TMember, TValue>(this IMemberConfigurationExpression<TSource, TDestination, TMember> opt, TValue value)
        {
            // The value is captured once, so every mapped object receives that same value.
            opt.MapFrom((source, destination) => value);
        }
    }
}
