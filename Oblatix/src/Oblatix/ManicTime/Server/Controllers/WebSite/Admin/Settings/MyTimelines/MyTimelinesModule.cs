/*
 * Registers MyTimelinesControllerService with Autofac as one instance per lifetime scope. It also
 * defines TimelineViewModel, the shape of a timeline entry with its owner, schema, change state,
 * and whether it may be deleted or merged.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
   public class MyTimelinesModule : Module
   {
      protected override void Load(ContainerBuilder builder)
      {
         builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
      }
   }

   public class TimelineViewModel
   {
      public string? Username { get; set; }
      public string? TimelineKey { get; set; }
      public string? SchemaName { get; set; }
      public string? DisplayName { get; set; }
      public DateTime UpdatedUtcTime { get; set; }
      public int CurrentChangeId { get; set; }
      public string? Version { get; set; }
      public string? DeviceDisplayName { get; set; }
      public bool CanDelete { get; set; }
      public bool CanMerge { get; set; }
   }
}
