using System.Collections.Generic;

namespace TALRONOR.Carto.Canvas
{
    /// <summary>
    /// Pila de deshacer, acotada por número de pasos y por píxeles retenidos.
    /// </summary>
    public sealed class UndoStack
    {
        private readonly LinkedList<Changes> _steps = new LinkedList<Changes>();
        private int _pixels;
        public int MaxSteps = 40;
        public int MaxPixels = 2 * 1024 * 1024;

        public int Count => _steps.Count;

        public void Push(Changes c)
        {
            // Null or empty changes are dropped, so an undo never consumes a step that changed
            // nothing.
            if (c == null || c.Count == 0) { return; }
            _steps.AddLast(c);
            _pixels += c.Count;
            // Se recortan los pasos más antiguos: por número de pasos y por píxeles retenidos.
            while (_steps.Count > MaxSteps || (_pixels > MaxPixels && _steps.Count > 1))
            {
                _pixels -= _steps.First.Value.Count;
                _steps.RemoveFirst();
            }
        }

        /// <summary>Saca el último cambio.</summary>
        public Changes Pop()
        {
            if (_steps.Count == 0) { return null; }
            Changes c = _steps.Last.Value;
            _steps.RemoveLast();
            // Keeps the retained-pixel total in step with the list.
            _pixels -= c.Count;
            return c;
        }

        public void Clear() { _steps.Clear(); _pixels = 0; }
    }
}
