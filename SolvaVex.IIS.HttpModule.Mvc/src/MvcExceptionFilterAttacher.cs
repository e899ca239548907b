/*
 * Registers one MvcExceptionFilter, built from the caller's delegates, ahead of all other global
 * MVC filters; later calls find it already present and change nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace SolvaVex.IIS.HttpModule.Mvc
{
    public static class MvcExceptionFilterAttacher
    {
        public static void Attach(Func<Exception, Task> errorOccuredFunc, Func<object> getShadowStackFunc, Action<object> setShadowStackAction, Func<object> createEntrySegmentFunc, Action<object, int> finishEntrySegmentAction)
        {
            var filters = GlobalFilters.Filters.Where(f => f.Instance.GetType() == typeof(MvcExceptionFilter));

            if (filters.Any())
                return;

            var globalFilters = GlobalFilters.Filters;
            // The snapshot must be taken before Clear, because the collection itself is emptied
            // next; each filter is then re-added with its original instance and Order.
            var filtersCopy = globalFilters.ToArray();
            // Existing filters are removed and added back after ours so ours runs first. Ours gets
            // order -1; the others keep their own order.
            globalFilters.Clear();

            GlobalFilters.Filters.Add(new MvcExceptionFilter(errorOccuredFunc, getShadowStackFunc, setShadowStackAction, createEntrySegmentFunc, finishEntrySegmentAction), -1);
            
            for (int i = 0; i < filtersCopy.Length; i++)
                globalFilters.Add(filtersCopy[i].Instance, filtersCopy[i].Order);
        }
    }
}
