/*
 * Declares the contract each validation check meets: the controller gates every instance on
 * IsRunnable, then passes it shared curves and graph.
 */
using Autodesk.AutoCAD.DatabaseServices;
using IndoorsForAutoCAD.Common;
using System.Collections.Generic;

namespace IndoorsForAutoCAD
{
    interface IValidationCheck
    {
        string Name();
        bool IsRunnable();
        ValidationCheckResult RunCheck(List<System.Tuple<OIDWrapper, Curve>> polylineEntities, TopologyGraph topologyGraph, Progress meter);
    }
}
