/*
 * Enlarges a container panel so its whole inventory grid shows without scrolling, and puts it back
 * when another container, or one the predicate rejects, is shown. One Layout per InventoryGui is
 * kept in a weak table, so it goes away with the GUI. ShowAllRows resizes the layout for a
 * handled, visible container whose inventory the grid already shows. Clear and BeforeUpdate write
 * the saved state back, and BeforeUpdate does so only when the layout was made for a different
 * container. Resize snapshots every rectangle and scroll setting before changing it, because
 * Restore writes those snapshots back.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Solrenia.FieldArtillery;

// Lets a handled container show every row of the existing inventory grid.
internal sealed class ContainerGridLayout(Func<Container, bool> handles, bool disableScrollWhenFits = false)
{
    private readonly ConditionalWeakTable<InventoryGui, Layout> views = new();

    internal void BeforeUpdate(InventoryGui gui, Container container)
    {
        // Restores only when the stored layout belongs to another container, so the same container
        // keeps its enlarged panel across updates.
        if (!gui.ContainerGrid || !views.TryGetValue(gui, out Layout view) || view.Container == container) return;
        view.Restore(gui.ContainerGrid);
    }

    internal void ShowAllRows(InventoryGui gui, Container container)
    {
        InventoryGrid grid = gui.ContainerGrid;
        RectTransform panel = gui.m_container;
        if (!grid || !panel) return;
        // Hidden panels, missing containers and containers the predicate rejects all get the
        // original layout back.
        if (!panel.gameObject.activeInHierarchy || !container || !handles(container))
        {
            Clear(gui);
            return;
        }

        Inventory inventory = container.GetInventory();
        // The grid is not showing this container's inventory, so any existing layout is left as it
        // is.
        if (grid.GetInventory() != inventory)
        {
            return;
        }
        views.GetValue(gui, _ => new Layout(gui, grid)).Resize(grid, container, inventory.GetHeight(), disableScrollWhenFits);
    }

    internal void Clear(InventoryGui gui)
    {
        if (!gui.ContainerGrid || !views.TryGetValue(gui, out Layout view)) return;
        view.Restore(gui.ContainerGrid);
    }

    private sealed class Layout
    {
        private readonly RectTransform panel, viewport, gridRect, title, takeAll, placeStacks;
        private readonly ScrollRect scroll;
        private readonly RectTransform canvas;
        /// <summary>
        /// Snapshots taken in Resize and written back in Restore; they hold meaningful values only
        /// while rows is nonzero.
        /// </summary>
        private RectState originalPanel, originalViewport, originalGrid, originalTakeAll, originalPlaceStacks;
        private ScrollRectEnsureVisible ensureVisible;
        private bool vertical, horizontal, scrolling, scrollbarVisible;
        /// <summary>
        /// rows doubles as the flag that a layout is applied, and zero means there is nothing to
        /// restore. The screen size is kept so that a resolution change forces a fresh layout.
        /// </summary>
        private int rows, screenWidth, screenHeight;
        internal Container Container { get; private set; }
        private readonly Vector3[] corners = new Vector3[4];

        internal Layout(InventoryGui gui, InventoryGrid grid)
        {
            panel = gui.m_container;
            title = gui.m_containerName.rectTransform;
            takeAll = (RectTransform)gui.m_takeAllButton.transform;
            placeStacks = (RectTransform)gui.m_stackAllButton.transform;
            gridRect = (RectTransform)grid.transform;
            scroll = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
            viewport = scroll && scroll.viewport ? scroll.viewport : gridRect;
            canvas = panel.GetComponentInParent<Canvas>()?.rootCanvas.transform as RectTransform;
        }

        internal void Resize(InventoryGrid grid, Container container, int height, bool disableScrollWhenFits)
        {
            // Repeated calls for the same container, row count and screen size change nothing.
            if (Container == container && rows == height && screenWidth == Screen.width && screenHeight == Screen.height) return;
            // Undoing the previous layout first means sizes are measured from the original
            // rectangles, not from a panel that is already enlarged.
            Restore(grid);
            // The height the rows need, never less than the grid root already has; 10 rows at an
            // element space of 70 request 700.
            float requested = Mathf.Max(height * grid.m_elementSpace, grid.m_gridRoot.rect.height);
            float currentHeight = viewport.rect.height;
            bool scrolls = requested > currentHeight + 0.05f;
            // If everything already fits within 0.05 units, nothing changes unless the caller
            // asked to turn scrolling off anyway. rows then stays 0, so nothing is restored later.
            if (!scrolls && !disableScrollWhenFits) return;

            originalPanel = new(panel);
            originalViewport = new(viewport);
            originalGrid = new(gridRect);
            originalTakeAll = new(takeAll);
            originalPlaceStacks = new(placeStacks);
            vertical = scroll && scroll.vertical;
            horizontal = scroll && scroll.horizontal;
            scrolling = scroll && scroll.enabled;
            scrollbarVisible = grid.m_scrollbar && grid.m_scrollbar.gameObject.activeSelf;
            ensureVisible = grid.m_ensureVisible;
            Container = container;
            rows = height;
            screenWidth = Screen.width;
            screenHeight = Screen.height;

            // The top-left corner (GetWorldCorners index 1) before resizing, used later to pin the
            // panel back in place.
            panel.GetWorldCorners(corners);
            Vector3 topLeft = corners[1];
            if (scrolls)
            {
                // Panel, viewport and grid all grow by the missing height plus 8, so a 700 request
                // in a 500 viewport grows each by 208.
                float delta = requested - currentHeight + 8f;
                float originalContent = gridRect.rect.height;
                panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, panel.rect.height + delta);
                viewport.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, currentHeight + delta);
                // When there is no separate viewport, gridRect is the viewport and was already
                // resized.
                if (gridRect != viewport) gridRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, originalContent + delta);
            }

            if (scroll)
            {
                scroll.StopMovement();
                scroll.vertical = false;
                scroll.horizontal = false;
                scroll.enabled = false;
            }
            if (grid.m_scrollbar) grid.m_scrollbar.gameObject.SetActive(false);
            // The grid's ScrollRectEnsureVisible reference is removed while scrolling is off, and
            // Restore hands it back.
            grid.m_ensureVisible = null;
            grid.ResetView();
            if (scrolls)
            {
                // Only a grown panel can run off screen, so only then is it fitted and the header
                // buttons moved.
                FitViewport(topLeft, grid.m_gridRoot);
                AlignHeader(takeAll);
                AlignHeader(placeStacks);
            }
        }

        private void AlignHeader(RectTransform button)
        {
            // Keeps the button's horizontal position and moves it to the title's height, in panel
            // coordinates.
            Vector3 local = panel.InverseTransformPoint(button.position);
            local.y = panel.InverseTransformPoint(title.position).y;
            button.position = panel.TransformPoint(local);
        }

        private void FitViewport(Vector3 topLeft, RectTransform content)
        {
            if (canvas)
            {
                // The space from the saved top-left corner down to the canvas bottom, minus a
                // 44-unit margin.
                float available = canvas.InverseTransformPoint(topLeft).y - canvas.rect.yMin - 44f;
                panel.GetWorldCorners(corners);
                float top = canvas.InverseTransformPoint(corners[1]).y;
                float lowest = canvas.InverseTransformPoint(corners[0]).y;
                viewport.GetWorldCorners(corners);
                lowest = Mathf.Min(lowest, canvas.InverseTransformPoint(corners[0]).y);
                content.GetWorldCorners(corners);
                lowest = Mathf.Min(lowest, canvas.InverseTransformPoint(corners[0]).y);
                // needed spans from the panel top to the lowest bottom edge among the panel,
                // viewport and grid content. With 600 available and 800 needed, the panel is
                // scaled by 0.75.
                float needed = top - lowest;
                if (available > 0f && needed > available) panel.localScale *= available / needed;
            }
            panel.GetWorldCorners(corners);
            // Shifts the panel so its top-left corner returns to where it was before growing and
            // scaling.
            panel.position += topLeft - corners[1];
        }

        internal void Restore(InventoryGrid grid)
        {
            // Nothing was applied, so the snapshots are not valid and are left alone.
            if (rows == 0) return;
            rows = 0;
            Container = null;
            originalPanel.Restore(panel);
            originalViewport.Restore(viewport);
            originalGrid.Restore(gridRect);
            originalTakeAll.Restore(takeAll);
            originalPlaceStacks.Restore(placeStacks);
            if (scroll)
            {
                scroll.vertical = vertical;
                scroll.horizontal = horizontal;
                scroll.enabled = scrolling;
            }
            if (grid.m_scrollbar) grid.m_scrollbar.gameObject.SetActive(scrollbarVisible);
            grid.m_ensureVisible = ensureVisible;
            grid.ResetView();
        }
    }

    /// <summary>
    /// Holds the three RectTransform values that Resize changes: size delta, anchored position and
    /// local scale.
    /// </summary>
    private readonly struct RectState(RectTransform rect)
    {
        private readonly Vector2 size = rect.sizeDelta;
        private readonly Vector3 position = rect.anchoredPosition3D, scale = rect.localScale;
        internal void Restore(RectTransform rect)
        {
            rect.sizeDelta = size;
            rect.anchoredPosition3D = position;
            rect.localScale = scale;
        }
    }
}
