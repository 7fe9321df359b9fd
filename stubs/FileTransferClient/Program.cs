// Stand-in for the client program that uses the service: calls one IFileTransfer operation over
// the service's named pipe and prints the result's fields or the fault's reason.
//   FileTransferClient <Operation> [args...]
// SignupNewUser takes the nine fields of SignupInformation in order: group login password name
// dongleId url imageUrl email description.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using CoreWCF.Channels;
using DentalShareServiceInterface;

namespace FileTransferClient
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            MethodInfo method = args.Length == 0 ? null : typeof(IFileTransfer).GetMethods().FirstOrDefault(m =>
                string.Equals(m.Name, args[0], StringComparison.OrdinalIgnoreCase)
                && (m.GetParameters().Length == args.Length - 1 || m.Name == "SignupNewUser"));
            if (method == null)
            {
                Console.Error.WriteLine("Usage: FileTransferClient <Operation> [args...]; operations:");
                foreach (MethodInfo m in typeof(IFileTransfer).GetMethods())
                    Console.Error.WriteLine("  " + m.Name + " " + string.Join(" ", m.GetParameters().Select(p => p.Name)));
                return 2;
            }
            object[] parameters = args.Skip(1).ToArray<object>();
            if (method.Name == "SignupNewUser")
                parameters = new object[] { Signup(args.Skip(1).ToArray()) };

            IFileTransfer service = PipeChannelFactory.CreateChannel<IFileTransfer>(
                new Uri("net.pipe://localhost/FileTransfer/Transfer"));
            try
            {
                Print(method.Invoke(service, parameters), "");
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine((e.InnerException is System.ServiceModel.FaultException ? "Fault: " : "Error: ")
                    + e.InnerException.Message);
                object detail = e.InnerException.GetType().GetProperty("Detail")?.GetValue(e.InnerException);
                if (detail != null)
                    Print(detail, "  ");
                return 1;
            }
        }

        private static SignupInformation Signup(string[] fields)
        {
            Array.Resize(ref fields, 9);
            return new SignupInformation
            {
                Group = fields[0], Login = fields[1], Password = fields[2], Name = fields[3], DongleID = fields[4],
                URL = fields[5], ImageURL = fields[6], Email = fields[7], Description = fields[8]
            };
        }

        private static void Print(object value, string indent)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value is DateTime)
            {
                Console.WriteLine(indent + (value ?? "(none)"));
            }
            else if (value is IEnumerable list)
            {
                foreach (object item in list)
                {
                    Print(item, indent);
                    Console.WriteLine();
                }
            }
            else
            {
                foreach (System.Reflection.PropertyInfo p in value.GetType().GetProperties())
                {
                    object v = p.GetValue(value);
                    if (v == null || v is string || v.GetType().IsPrimitive || v is DateTime || v is DateTime?)
                    {
                        Console.WriteLine(indent + p.Name + ": " + v);
                    }
                    else
                    {
                        Console.WriteLine(indent + p.Name + ":");
                        Print(v, indent + "  ");
                    }
                }
            }
        }
    }
}
