/*
 * Job payment kinds; unlike InposPaymentType, Cash is 0 here, not 1.
 */
using Newtonsoft.Json;
using BrideTra.Core.Fiscal;

namespace BrideTra.Core.Jobs
{
    public enum PaymentKind
    {
        Cash = 0,
        Card = 1,
        Meal = 2,
        Other = 3
    }
}
