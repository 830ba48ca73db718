// Does Windows Installer's part and no more: creates a session, sets the properties given as
// PROPERTY=VALUE, calls the custom action named first and prints what it returned.
using System;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace RunAction
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            MethodInfo action = args.Length == 0 ? null : typeof(CustomActions.CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            if (action == null)
            {
                Console.Error.WriteLine("usage: RunAction.exe ACTION [PROPERTY=VALUE ...]");
                return 2;
            }

            Session session = new Session();
            for (int i = 1; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                session[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
            }

            ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });
            Console.WriteLine(args[0] + " returned " + result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
