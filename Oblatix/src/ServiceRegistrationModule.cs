/*
 * Registers LicenseReader and GlobalLicenseSaver with Autofac, each as a single shared instance.
 */
using Autofac;

public class ServiceRegistrationModule : Module {
    protected override void Load(ContainerBuilder builder) {
        builder.RegisterType<LicenseReader>().SingleInstance();
        builder.RegisterType<GlobalLicenseSaver>().SingleInstance();
    }
}
