using System;

namespace PowerShellUniversal.Services
{
    /// <summary>
    /// Names the permission a caller needs for a service method, as resource and action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class PermissionAttribute : Attribute
    {
        public PermissionAttribute(string resource, string action)
        {
            Resource = resource;
            Action = action;
        }

        public string Resource { get; }
        public string Action { get; }
    }
}
