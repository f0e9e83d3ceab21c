using System;
using QuateTec;

// Gets one OID from the agent given on the command line (SNMP v2c) and prints it.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Snmp host[:port] oid [community]");
            return;
        }
        string[] agent = args[0].Split(':');
        GetMessage request = new GetMessage();
        request.Version = SnmpVersion.Two;
        request.Community = args.Length > 2 ? args[2] : "public";
        request.Variables.Add(new Variable(args[1]));
        using (Manager manager = new Manager())
        {
            SnmpSocket socket = new SnmpSocket(manager);
            ResponseMessage response = socket.GetResponse(request, agent[0], agent.Length > 1 ? int.Parse(agent[1]) : Agent.DefaultPort);
            foreach (Variable variable in response.Variables)
                Console.WriteLine(variable.Id + " = " + variable.Value);
            socket.Close();
        }
    }
}
