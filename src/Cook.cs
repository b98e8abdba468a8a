/*
 * Defines the cook job. The constructor sets its id, word, icon and description and turns on
 * HasSupply. The overrides gather the fuel items of base cooking stations and keep only items
 * NpcKitchen calls dishes. They pass both missing-item reporting and errand choice to NpcKitchen.
 */
namespace WeldaVex
{
    // Кухар працює біля комори: тримає вогонь, готує з того, що є,
    // знімає готове й несе страви в комору. Страви лишає собі.
    internal sealed class Cook : Job
    {
        internal Cook()
        {
            Id = "cook";
            Word = Lang.K("кухар");
            Icon = "n-cook";
            HasSupply = true;
            Desc = Lang.K("Кухня біля комори: решітки, печі, казан та інше знаряддя. Бере зі скрині інгредієнтів (або з комори), готує все, що з цього виходить, знімає готове, поки не пригоріло, тримає вогонь і несе страви в комору.");
        }

        internal override void Fuels(NpcWorker w, System.Collections.Generic.HashSet<string> into)
        {
            foreach (CookingStation cooker in w.InBase<CookingStation>())
            {
                // Stations with m_useFuel off are skipped, so only fuel-burning stations add a
                // fuel item.
                if (cooker.m_useFuel) { Job.Add(into, cooker.m_fuelItem); }
            }
        }

        internal override bool Keeps(ItemDrop.ItemData it)
        {
            // A null item is never kept; otherwise the shared item name decides.
            return it != null && NpcKitchen.IsDish(it.m_shared.m_name);
        }

        internal override void Lacks(NpcWorker w, System.Collections.Generic.List<string> into)
        {
            NpcKitchen.Lacks(w, into);
        }

        internal override NpcWorker.Errand Find(NpcWorker w)
        {
            return NpcKitchen.Next(w);
        }
    }
}
