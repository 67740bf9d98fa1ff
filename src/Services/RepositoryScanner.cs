/*
 * Builds a tree of FileNode objects that mirrors a directory on disk, then later collects the
 * paths of the files marked in that tree. Scan wraps the recursive BuildNode result as a single
 * expanded root, and EnumerateSelectedFiles walks the same tree after the caller has set IsChecked
 * on nodes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using LorsaNo.Models;

namespace LorsaNo.Services
{
    /// <summary>
    /// Scans a repository directory and builds a hierarchical list of FileNode objects.
    /// Skips common folders like .git, node_modules, bin/obj, dist, .vs, etc.
    /// </summary>
    public sealed class RepositoryScanner
    {
        /// <summary>
        /// Matched against each subfolder's own name with the default case-sensitive comparer, so
        /// "Bin" is not skipped; files are never filtered by name.
        /// </summary>
        private static readonly HashSet<string> _ignoreDirs = new HashSet<string>
        {
            ".git", ".svn", ".hg",
            "bin", "obj",
            ".idea", ".vs",
            "node_modules",
            "dist", "out"
        };

        public ObservableCollection<FileNode> Scan(string rootPath)
        {
            var roots = new ObservableCollection<FileNode>();
            // A missing root gives an empty collection rather than an exception.
            if (!Directory.Exists(rootPath))
                return roots;

            var rootNode = BuildNode(rootPath);
            rootNode.IsExpanded = true;
            roots.Add(rootNode);
            return roots;
        }

        private FileNode BuildNode(string path)
        {
            var di = new DirectoryInfo(path);
            var node = new FileNode
            {
                Name = di.Name,
                FullPath = di.FullName,
                IsDirectory = true
            };

            // Subfolders are added before files. An access or IO error in a subfolder drops only
            // that subtree, while an error listing the root itself propagates out of Scan.
            foreach (var dir in di.GetDirectories())
            {
                if (_ignoreDirs.Contains(dir.Name))
                    continue;

                FileNode child;
                try { child = BuildNode(dir.FullName); }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException) { continue; }
                node.AddChild(child);
            }

            foreach (var file in di.GetFiles())
            {
                var child = new FileNode
                {
                    Name = file.Name,
                    FullPath = file.FullName,
                    IsDirectory = false,
                    IsChecked = false
                };

                node.AddChild(child);
            }

            return node;
        }

        /// <summary>
        /// Recursively enumerates all selected file paths from the FileNode tree.
        /// </summary>
        public IEnumerable<string> EnumerateSelectedFiles(FileNode node)
        {
            // Yields this node before its descendants, so paths come out depth-first in tree
            // order; the comparison with true admits only nodes explicitly checked.
            if (node.IsLeaf && node.IsChecked == true)
            {
                yield return node.FullPath;
            }

            foreach (var child in node.Children)
            {
                foreach (var p in EnumerateSelectedFiles(child))
                    yield return p;
            }
        }
    }
}
