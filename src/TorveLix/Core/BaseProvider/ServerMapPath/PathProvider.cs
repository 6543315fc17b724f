/*
 * Maps relative paths onto the host's web root, or onto the content root when rootPath is true.
 */
using Microsoft.AspNetCore.Hosting;

namespace TorveLix.Core.BaseProvider.ServerMapPath
{
    public class PathProvider : IPathProvider
    {
        private readonly IWebHostEnvironment _hostingEnvironment;

        public PathProvider(IWebHostEnvironment environment)
        {
            _hostingEnvironment = environment;
        }

        public IWebHostEnvironment GetHostingEnvironment() => _hostingEnvironment;

        public string MapPath(string path) => MapPath(path, false);

        public string MapPath(string path, bool rootPath)
        {
            // With no web root set it falls back to content root plus wwwroot, e.g. "a.txt"
            // becomes {ContentRoot}/wwwroot/a.txt.
            string root = rootPath ? _hostingEnvironment.ContentRootPath
                : _hostingEnvironment.WebRootPath ?? Path.Combine(_hostingEnvironment.ContentRootPath, "wwwroot");
            // Path.Combine returns an absolute path argument unchanged, ignoring root.
            return Path.Combine(root, path);
        }
    }
}
