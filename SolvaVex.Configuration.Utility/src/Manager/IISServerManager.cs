/*
 * Registers or unregisters the configured HTTP module in IIS's applicationHost configuration, in
 * the system.webServer/modules section, and lists application pool names. Each method opens its
 * own ServerManager and disposes it on exit. AddModule and RemoveModule find the module's "add"
 * element by name through FindElement, change the collection and commit. AddModule can be run
 * again safely: an existing entry is only changed when its preCondition differs from the options.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using Microsoft.Web.Administration;
using SolvaVex.Configuration.Utility.IIS;
using SolvaVex.Configuration.Utility.Options;
using Serilog;

namespace SolvaVex.Configuration.Utility.Manager
{
    internal class IISServerManager
    {
        private readonly ILogger _logger;
        private readonly HttpModuleOptions _httpModuleOptions;

        public IISServerManager(ILogger logger, IOptions<HttpModuleOptions> httpModuleOptions)
        {
            _logger = logger;
            _httpModuleOptions = httpModuleOptions.Value;
        }

        public void AddModule()
        {
            _logger.LogStart();

            using (var serverManager = new ServerManager())
            {
                var config = serverManager.GetApplicationHostConfiguration();
                var section = config.GetSection("system.webServer/modules");
                var collection = section.GetCollection();

                // The lookup matches the name attribute without regard to case.
                var element = collection.FindElement("add", "name", _httpModuleOptions.HttpModuleName);
                if (element != null)
                {
                    _logger.Information($"Http module '{_httpModuleOptions.HttpModuleName}' already have been added");
                    // Only preCondition is brought in line with the options; a different type on
                    // an existing entry is not rewritten. A missing attribute reads as null.
                    if (_httpModuleOptions.PreConditions != element["preCondition"]?.ToString())
                    {
                        _logger.Information($"updated Http module '{_httpModuleOptions.HttpModuleName}' preconditions from '{element["preCondition"]}' to '{_httpModuleOptions.PreConditions}'");
                        element["preCondition"] = _httpModuleOptions.PreConditions;
                        // Changes are committed only when the precondition actually differed.
                        serverManager.CommitChanges();
                        _logger.Information($"Http module '{_httpModuleOptions.HttpModuleName}' successfully added");
                    }
                    return;
                }

                // A new entry gets name, type and preCondition from the options before being added
                // and committed.
                element = collection.CreateElement("add");
                element["name"] = _httpModuleOptions.HttpModuleName;
                element["type"] = _httpModuleOptions.Type;
                element["preCondition"] = _httpModuleOptions.PreConditions;
                collection.Add(element);

                serverManager.CommitChanges();
                _logger.Information($"Http module '{_httpModuleOptions.HttpModuleName}' successfully added");
            }

            _logger.LogEnd();
        }

        public void RemoveModule()
        {
            _logger.LogStart();

            using (var serverManager = new ServerManager())
            {
                var config = serverManager.GetApplicationHostConfiguration();
                var section = config.GetSection("system.webServer/modules");
                var collection = section.GetCollection();

                var element = collection.FindElement("add", "name", _httpModuleOptions.HttpModuleName);
                if (element == null)
                {
                    _logger.Information($"Http module '{_httpModuleOptions.HttpModuleName}' not exists");
                    return;
                }

                // The element found is removed from the same collection it came from, then the
                // change is committed.
                collection.Remove(element);

                serverManager.CommitChanges();
                _logger.Information($"Http module '{_httpModuleOptions.HttpModuleName}' successfully removed");
            }

            _logger.LogEnd();
        }

        public IEnumerable<string> GetApplicationPoolNames()
        {
            using (var serverManager = new ServerManager())
            {
                // ToList copies the names before the using block disposes the ServerManager, so
                // the returned list does not depend on it.
                return serverManager.ApplicationPools
                    .Select(pool => pool.Name)
                    .ToList();
            }
        }
    }
}
