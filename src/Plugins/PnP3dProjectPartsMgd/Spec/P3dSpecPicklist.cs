/*
 * Provides a picklist whose items are the spec sheet names of the owning PipingProject. Each read
 * member (Count, Contains, CopyTo, enumeration and both indexers) calls Initialize before
 * delegating to the base list. Every Add and Remove overload, and the Name, DisplayName, Type,
 * Value and Description setters, ignore their input, so callers cannot change the list through
 * them. SpecPicklistProvider builds these lists with text editing and descriptions turned off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.ProjectManager.SchemaData;

namespace Autodesk.ProcessPower.P3dProjectParts
{
  public class P3dSpecPicklistItem : PnPPicklistItem
  {
    /// <summary>
    /// Each item carries the spec name as its value and an empty description. The empty Value and
    /// Description setters keep it from being changed later.
    /// </summary>
    internal P3dSpecPicklistItem(string name) : base(name,string.Empty) { }
    public override string Value
    {
      set
      {
      }
    }

    public override string Description
    {
      set
      {
      }
    }
  }


  public class P3dSpecPicklist : PnPPicklist
  {
    private Boolean m_bInitialized;

    internal P3dSpecPicklist(string name)
      : base(name,string.Empty,PipingProject.PicklistSpec)
    {
      m_bInitialized = false;
    }

    public override PnPPicklistItem MakePicklistItem(string strValue, string strDesc)
    {
      // strDesc is ignored, so every item made here has an empty description.
      return (new P3dSpecPicklistItem(strValue));
    }

    public override int Count 
    { 
      get 
      {
        Initialize();
        return( base.Count); 
      }
    }

    /// <summary>
    /// Adding is ignored; the list's contents come only from the project's spec sheet names.
    /// </summary>
    public override void Add(PnPPicklistItem item)
    {
      // no-op, no need to support
    }

    public override PnPPicklistItem Add(string strValue, string strDesc)
    {
      // no-op, no need to support
      return (null);
    }
    

    public override bool Contains(string strValue)
    {
      Initialize();
      return (base.Contains(strValue));
    }

    public override void CopyTo(PnPPicklistItem[] array, int arrayIndex)
    {
      Initialize();
      base.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Removal is ignored and always reports false.
    /// </summary>
    public override bool Remove(PnPPicklistItem item)
    {
      // no-op, no need to support 
      return (false);
    }

    public override bool Remove(string strValue)
    {
      // no-op, no need to support
      return (false);
    }

    public override IEnumerator<PnPPicklistItem> GetEnumerator()
    {
      Initialize();
      return (base.GetItemsEnumerator());
    }

    // public indexer
    public override PnPPicklistItem this[int index]
    {
      get
      {
        Initialize();
        return (base[index]);
      }
    }

    // public indexer, by value 
    public override PnPPicklistItem this[string strValue]
    {
      get
      {
        Initialize();
        return (base[strValue]);
      }
    }


    public override string Name
    {
      set
      {
      }
    }

    public override string DisplayName 
    {
      set
      {
      }
    }

    
    public override string Type 
    {
      set
      {
      }
    }


    /// <summary>
    /// Returns without changes when the flag is set or Project is not a PipingProject. Otherwise it
    /// clears m_items and re-adds each name from SpecSheetNames. The base.Contains check keeps a
    /// name that appears twice to one entry.
    /// </summary>
    private void Initialize()
    {
      if (m_bInitialized)
        return;

      PipingProject prj = Project as PipingProject;
      if (prj == null)
        return;

      m_items.Clear();
      foreach (string specname in prj.SpecSheetNames)
      {
        if (!base.Contains(specname))
        {
          base.Add(specname, string.Empty);
        }
      }
    }

  }

  class SpecPicklistProvider : PicklistProvider
  {
    private Project m_prj;

    internal SpecPicklistProvider(Project prj)
    {
      m_prj = prj;
    }

    /// <summary>
    /// Only name and bReadOnly affect the result; type, disp and rowid are ignored.
    /// </summary>
    public PnPPicklist CreateInstance(string type, string name, string disp, bool bReadOnly, int rowid)
    {
      return (new P3dSpecPicklist(name) { IsReadOnly = bReadOnly, AllowTextEdit = false, DisplayDescription = false });
    }
  }
}
