-- Sample data for the program's runs and tests, over the shipped schema
-- (NimbusCommon/nimbusdb.sql). Every host points at a stand-in on this machine:
-- XenServer at stubs/XenServerHost on 127.0.0.1:18090, Hyper-V and physical hosts at the WMI
-- descriptions in stubs/Wmi/samples (hv1, hv2, phys1); the vendor's server is reached through the
-- proxy setting, stubs/VendorServer on 127.0.0.1:18080. hv-offline, phys-offline and
-- localhost:1 cannot be reached.
INSERT INTO settings (name, value) VALUES
  ('installID', 'SAMPLE-INSTALL-0001'),
  ('useManualProxy', 'true'),
  ('proxyHost', '127.0.0.1'),
  ('proxyPort', '18080');

-- virtType: 2 XenServer, 3 Hyper-V, 10 physical. No physical host is licensed: with no valid key the
-- free limits allow none.
INSERT INTO host (hostName, virtType, username, password, uuid, poolID, role, licensed, port) VALUES
  ('127.0.0.1', 2, 'root', 'xenpass', 'a1f0c3d2-6e4b-4f1a-8c9d-0b1e2f3a4b5c', '5e4c1c7a-0b6d-4d7e-9a51-3f2a8c0d1e01', 1, 1, 18090),
  ('localhost', 2, 'root', 'xenpass', '', '', 1, 0, 1),
  ('hv1', 3, 'administrator', 'hvpass', '', '', 1, 1, 0),
  ('hv2', 3, 'administrator', 'hvpass', '', '', 1, 1, 0),
  ('hv-offline', 3, 'administrator', 'hvpass', '', '', 1, 0, 0),
  ('phys1', 10, 'administrator', 'physpass', '7c2e9d41-3b8a-4f6e-a0d5-1e9c8b7a6f52', '', 0, 0, 0),
  ('phys-offline', 10, 'administrator', 'physpass', '', '', 0, 0, 0);

-- A stored key; it does not decode, so the report lists no key line for it.
INSERT INTO product_key (productKey, activationCode, installTime) VALUES ('AAAA-BBBB-CCCC-DDDD', '', 1420070400);
