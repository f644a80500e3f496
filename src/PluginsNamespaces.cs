namespace PluginsIOS { }
namespace PluginsJava { }
