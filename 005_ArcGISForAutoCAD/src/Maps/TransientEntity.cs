/*
 * Wraps an AutoCAD Entity so it can be added to and erased from a TransientManager as transient
 * graphics. The wrapper stores the viewport numbers to target and a flag for whether the entity is
 * currently added. AddTransient sets the flag after a successful add and EraseTransient clears it.
 * Dispose, and EraseTransient with dispose set, dispose the wrapped entity.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace ArcGISForAutoCAD.Maps;

public class TransientEntity : IDisposable
{
    protected Entity _entity;
    protected bool _isTransient;
    protected IntegerCollection _viewportNumbers;

    public TransientEntity(Entity entity)
    {
        if (entity == null)
        {
            throw new ArgumentNullException();
        }

        // This constructor starts with an empty viewport collection, and that collection is what
        // the add and erase overloads without viewport arguments pass to the manager.
        _viewportNumbers = [];
        _entity = entity;
        _isTransient = false;
    }

    public TransientEntity(Entity entity,
        IntegerCollection viewportNumbers)
    {
        if (entity == null)
        {
            throw new ArgumentNullException();
        }

        _viewportNumbers = viewportNumbers;
        _entity = entity;
        _isTransient = false;
    }

    /// <summary>
    /// The private constructor leaves _entity null, which is the case IsResident and ObjectId check
    /// for before touching the entity.
    /// </summary>
    private TransientEntity()
    {
    }

    public Entity Entity => _entity;

    public bool IsDisposed => _entity.IsDisposed;

    /// <summary>
    /// Returns false for a null or disposed entity and otherwise reports whether the entity's
    /// ObjectId is resident.
    /// </summary>
    public bool IsResident
    {
        get
        {
            if (_entity == null)
            {
                return false;
            }

            if (IsDisposed)
            {
                return false;
            }

            return _entity.ObjectId.IsResident;
        }
    }

    public bool IsTransient
    {
        get => _isTransient;
        set => _isTransient = value;
    }

    public ObjectId ObjectId
    {
        get
        {
            if (_entity == null)
            {
                return ObjectId.Null;
            }

            if (IsDisposed)
            {
                return ObjectId.Null;
            }

            return _entity.ObjectId;
        }
    }

    public IntegerCollection ViewportNumbers
    {
        get => _viewportNumbers;
        set => _viewportNumbers = value;
    }

    public virtual void AddTransient(TransientManager manager, TransientDrawingMode drawingMode, int subDrawingMode)
    {
        // A disposed entity is skipped without calling the manager, and IsTransient keeps its
        // previous value.
        if (_entity.IsDisposed)
        {
            return;
        }

        manager.AddTransient(_entity, drawingMode, subDrawingMode, _viewportNumbers);
        _isTransient = true;
    }

    /// <summary>
    /// The viewport numbers passed here are used only for this add. _viewportNumbers is not
    /// changed, and it is still what EraseTransient passes to the manager.
    /// </summary>
    public virtual void AddTransient(TransientManager manager,
        TransientDrawingMode drawingMode,
        int subDrawingMode,
        IntegerCollection viewportNumbers)
    {
        if (_entity.IsDisposed)
        {
            return;
        }

        manager.AddTransient(_entity, drawingMode, subDrawingMode, viewportNumbers);
        _isTransient = true;
    }

    public void Dispose()
    {
        _entity.Dispose();
    }

    public virtual void EraseTransient(TransientManager manager)
    {
        manager.EraseTransient(_entity, _viewportNumbers);
        _isTransient = false;
    }

    /// <summary>
    /// The erase happens before the optional dispose, so the entity is still undisposed when it is
    /// handed to the manager.
    /// </summary>
    public virtual void EraseTransient(TransientManager manager, bool dispose)
    {
        EraseTransient(manager);
        if (dispose)
        {
            _entity.Dispose();
        }
    }
}
