/*
 * Shows a device manager's devices as a tree under one root node, in three levels: group name,
 * device name, and one leaf per device instance, labelled with its serial number and tagged with
 * the device object. Create subscribes to the manager's add and remove events and replays the
 * devices it already holds. Both events are marshalled to the control's thread before the tree is
 * changed. Selecting any node gathers every device-tagged leaf below it into
 * CurrentlySelectedDevices and raises DeviceSelectionChanged. Dispose unsubscribes from the
 * manager. The tree stays empty until Create is called.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public partial class CTreeViewFrameworkDevices : UserControl
    {
        private IDeviceManager m_DeviceManager;
        /// <summary>
        /// Every group node is a direct child of this single top node.
        /// </summary>
        private TreeNode m_RootNode = new TreeNode("Velrora");

        public event DeviceSelectionChangedEventHandler DeviceSelectionChanged;
        /// <summary>
        /// The same list instance is cleared and refilled on each selection, so a caller holding
        /// the reference sees later changes.
        /// </summary>
        private List<IFrameworkDevice> m_CurrentlySelectedDevices = new List<IFrameworkDevice>();
        public List<IFrameworkDevice> CurrentlySelectedDevices
        {
            get { return m_CurrentlySelectedDevices; }
        }
        public IFrameworkDevice CurrentlySelectedDevice
        {
            get 
            {
                // Returns the first device in tree order; null when nothing is selected or the
                // selected node has no device leaves.
                if (CurrentlySelectedDevices.Count > 0)
                {
                    return CurrentlySelectedDevices[0];
                }

                return null;
            }
        }

        public CTreeViewFrameworkDevices()
        {
            InitializeComponent();

            // Keeps the selected node highlighted while the tree does not have focus.
            m_TreeViewDevices.HideSelection = false;
            m_TreeViewDevices.Nodes.Add(m_RootNode);
        }

        public void Create(IDeviceManager p_DeviceManager)
        {
            m_DeviceManager = p_DeviceManager;
            // The events are hooked first, then the existing devices go through the same
            // OnAddDevice handler, so they get the same nodes as devices that arrive later.
            m_DeviceManager.DeviceAddEvent +=new DeviceEventHandler(OnAddDevice);
            m_DeviceManager.DeviceRemoveEvent += new DeviceEventHandler(OnRemoveDevice);

            foreach (IFrameworkDevice device in m_DeviceManager.Devices)
            {
                OnAddDevice(device);
            }
        }

        /// <summary>
        /// Group and device nodes are found only by exact, case-sensitive text; the first match
        /// wins and null means there is none.
        /// </summary>
        protected TreeNode GetGroupNode(string p_GroupName)
        {
            foreach (TreeNode child in m_RootNode.Nodes)
            {
                if (child.Text.Equals(p_GroupName))
                {
                    return child;
                }
            }
            return null;
        }

        protected TreeNode GetDeviceNode(TreeNode p_GroupNode, string p_Device)
        {
            foreach (TreeNode child in p_GroupNode.Nodes)
            {
                if (child.Text.Equals(p_Device))
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Instance leaves are matched by the tagged device's UniqueID, not by their text, because
        /// serial labels such as "Unknown serial" can repeat.
        /// </summary>
        protected TreeNode GetSpecificDeviceNode(TreeNode p_DeviceNode, string p_UniqueId)
        {
            foreach (TreeNode child in p_DeviceNode.Nodes)
            {
                IFrameworkDevice device = child.Tag as IFrameworkDevice;
                if (device != null)
                {
                    if (device.UniqueID.Equals(p_UniqueId))
                    {
                        return child;
                    }
                }
            }
            return null;
        }

        protected void AddDevice(IFrameworkDevice p_Device)
        {
            // The same monitor is taken by RemoveDevice and the selection handler; the add and
            // remove paths reach here through InvokeIfRequired on the control's thread.
            lock (m_TreeViewDevices)
            {
                m_TreeViewDevices.BeginUpdate();

                // Group and device nodes are created on demand, so the first device of a kind
                // builds its whole branch.
                TreeNode groupNode = GetGroupNode(p_Device.DeviceGroup.Group);
                if (groupNode == null)
                {
                    groupNode = new TreeNode(p_Device.DeviceGroup.Group);
                    m_RootNode.Nodes.Add(groupNode);
                }
                TreeNode deviceNode = GetDeviceNode(groupNode, p_Device.DeviceGroup.Device);
                if (deviceNode == null)
                {
                    deviceNode = new TreeNode(p_Device.DeviceGroup.Device);
                    groupNode.Nodes.Add(deviceNode);
                }

                // A device with an empty serial number is shown as "Unknown serial".
                string serial = p_Device.SerialNumber.ToString();
                if (serial.Equals(""))
                {
                    serial = "Unknown serial";
                }

                // A new leaf is always added, even if a leaf for the same UniqueID already exists.
                TreeNode specificDeviceNode = new TreeNode(serial);
                specificDeviceNode.Tag = p_Device;
                deviceNode.Nodes.Add(specificDeviceNode);

                m_RootNode.ExpandAll();
                m_TreeViewDevices.EndUpdate();
                m_TreeViewDevices.Update();

                // Setting SelectedNode to the new leaf raises AfterSelect, so adding a device also
                // selects it and fires DeviceSelectionChanged with just that device.
                m_TreeViewDevices.SelectedNode = specificDeviceNode;
            }
        }

        protected void RemoveDevice(IFrameworkDevice p_Device)
        {
            lock (m_TreeViewDevices)
            {
                // Follows the same group and device path; if any level is missing, nothing is
                // removed.
                TreeNode groupNode = GetGroupNode(p_Device.DeviceGroup.Group);
                if (groupNode != null)
                {
                    TreeNode deviceNode = GetDeviceNode(groupNode, p_Device.DeviceGroup.Device);
                    if (deviceNode != null)
                    {
                        TreeNode specificDeviceNode = GetSpecificDeviceNode(deviceNode, p_Device.UniqueID);
                        if (specificDeviceNode != null)
                        {
                            // Empty parents are pruned upward, so a device node or group node
                            // never stays behind without children.
                            deviceNode.Nodes.Remove(specificDeviceNode);
                            
                            // if specific device node was the last child node of device node remove that node too
                            if (deviceNode.Nodes.Count == 0)
                            {
                                groupNode.Nodes.Remove(deviceNode);

                                // if device node was the last child node of group node remove group node too
                                if (groupNode.Nodes.Count == 0)
                                {
                                    m_RootNode.Nodes.Remove(groupNode);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The device manager may raise its events on any thread; InvokeIfRequired moves the tree
        /// change onto the control's thread.
        /// </summary>
        protected void OnAddDevice(IFrameworkDevice p_Device)
        {
            InvokeIfRequired(this.m_TreeViewDevices, new MethodInvoker(delegate()
            {
                AddDevice(p_Device);
            }));
        }

        protected void OnRemoveDevice(IFrameworkDevice p_Device)
        {
            InvokeIfRequired(this.m_TreeViewDevices, new MethodInvoker(delegate()
            {
                RemoveDevice(p_Device);
            }));
        }

        /// <summary>
        /// Recurses through nodes that have children and collects only leaves with a Tag. Selecting
        /// the root gathers every device and selecting a group gathers all its instances; an empty
        /// root has no Tag and adds nothing.
        /// </summary>
        private void GetSelectedDevices(List<IFrameworkDevice> p_ListDevices, TreeNode p_Node)
        {
            if (p_Node.Nodes.Count > 0)
            {
                foreach (TreeNode childNode in p_Node.Nodes)
                {
                    GetSelectedDevices(p_ListDevices, childNode);
                }
            }
            else
            {
                if (p_Node.Tag != null)
                {
                    p_ListDevices.Add(p_Node.Tag as IFrameworkDevice);
                }
            }
        }

        private void m_TreeViewDevices_AfterSelect(object sender, TreeViewEventArgs e)
        {
            lock (m_TreeViewDevices)
            {
                // The list is emptied first, so with no selected node it ends up empty and no
                // event is raised.
                m_CurrentlySelectedDevices.Clear();
                TreeNode node = m_TreeViewDevices.SelectedNode;
                if (node != null)
                {
                    GetSelectedDevices(m_CurrentlySelectedDevices, node);
                    if (DeviceSelectionChanged != null)
                    {
                        // Passes null as the event arguments; handlers read the selection from
                        // CurrentlySelectedDevices.
                        DeviceSelectionChanged(this, null);
                    }
                }
            }
        }

        /// <summary>
        /// A new delegate for the same method is equal to the subscribed one, so -= removes it.
        /// Called when the control is disposed.
        /// </summary>
        private void UnsubscribeDeviceManager(object sender, FormClosedEventArgs e)
        {
            // Dispose calls this only when m_DeviceManager is not null.
            m_DeviceManager.DeviceAddEvent -= new DeviceEventHandler(OnAddDevice);
            m_DeviceManager.DeviceRemoveEvent -= new DeviceEventHandler(OnRemoveDevice);
        }

        /// <summary>
        /// Invoke blocks the calling thread until the control's thread has run the delegate; on the
        /// control's own thread the delegate runs directly. DynamicInvoke is called with no
        /// arguments, which matches the parameterless MethodInvoker delegates passed here.
        /// </summary>
        protected void InvokeIfRequired(Control p_Control, Delegate p_Method)
        {
            if (p_Control.InvokeRequired)
            {
                p_Control.Invoke(p_Method);
            }
            else
            {
                p_Method.DynamicInvoke();
            }
        }
    }
}
