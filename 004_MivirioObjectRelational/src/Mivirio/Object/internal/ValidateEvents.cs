using System;

using Mivirio.Object.Domain;
using Mivirio.Object.Instance;
using Mivirio.Object.Meta;
using Mivirio.Object.Disconnected;

using Mivirio.Security;
using Mivirio.Expression;
using Mivirio.Object.Query;


namespace Mivirio.Object.Relational
{
    public delegate void ValidateEventHandler(object sender, ValidateEventArgs e);
}
