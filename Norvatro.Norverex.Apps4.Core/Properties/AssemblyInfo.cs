[assembly: log4net.Config.XmlConfigurator]
